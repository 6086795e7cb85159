using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace MAUI.MSALClient;

/// <summary>
/// The app's one sign-in client, configured from the "AzureAD" and "DownstreamApi" sections of the
/// embedded appsettings.json.
/// </summary>
public class PublicClientSingleton
{
	public static PublicClientSingleton Instance { get; } = new();

	public MSALClientHelper MSALClientHelper { get; }

	private readonly string[] scopes;

	private PublicClientSingleton()
	{
		Assembly assembly = Assembly.GetExecutingAssembly();
		using Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".appsettings.json");
		IConfiguration configuration = new ConfigurationBuilder().AddJsonStream(stream).Build();
		MSALClientHelper = new MSALClientHelper(configuration.GetSection("AzureAD").Get<AzureADConfig>());
		scopes = configuration.GetSection("DownstreamApi:Scopes").Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Renews the token without user interaction and returns the access token.
	/// </summary>
	public async Task<string> AcquireTokenSilentAsync() => (await MSALClientHelper.SignInUserFromCacheAsync(scopes)).AccessToken;

	public async Task<string> AcquireTokenInteractiveAsync() => (await MSALClientHelper.SignInUserInteractivelyAsync(scopes)).AccessToken;

	public Task SignOutAsync() => MSALClientHelper.SignOutUserAsync();
}
