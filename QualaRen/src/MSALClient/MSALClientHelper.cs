using Microsoft.Identity.Client;

namespace MAUI.MSALClient;

/// <summary>
/// Builds the MSAL public client from AzureADConfig and keeps the last authentication result.
/// </summary>
public class MSALClientHelper
{
	public AzureADConfig AzureADConfig { get; }

	/// <summary>
	/// Null while nobody is signed in.
	/// </summary>
	public AuthenticationResult AuthResult { get; private set; }

	public IPublicClientApplication PublicClientApplication { get; private set; }

	public MSALClientHelper(AzureADConfig azureADConfig)
	{
		AzureADConfig = azureADConfig;
	}

	/// <summary>
	/// Builds the client once and returns the account kept in its token cache, or null.
	/// </summary>
	public async Task<IAccount> InitializePublicClientAppAsync()
	{
		if (PublicClientApplication == null)
		{
			PublicClientApplication = PublicClientApplicationBuilder.Create(AzureADConfig.ClientId)
				.WithAuthority(AzureADConfig.Instance.TrimEnd('/') + "/" + AzureADConfig.TenantId, false)
				.WithInstanceDiscovery(false)
#if ANDROID
				.WithRedirectUri(PlatformConfig.Instance.RedirectUri ?? AzureADConfig.AndroidRedirectUri)
#elif IOS
				.WithRedirectUri(PlatformConfig.Instance.RedirectUri ?? AzureADConfig.iOSRedirectUri)
				.WithIosKeychainSecurityGroup("com.microsoft.adalcache")
#else
				.WithRedirectUri(PlatformConfig.Instance.RedirectUri ?? "http://localhost")
#endif
				.Build();
#if !ANDROID && !IOS
			// Desktop MSAL keeps its cache in memory only; the phones keep it in their own store.
			string cacheFile = Path.Combine(FileSystem.Current.AppDataDirectory, AzureADConfig.CacheFileName ?? "msal.cache");
			PublicClientApplication.UserTokenCache.SetBeforeAccess(args =>
				args.TokenCache.DeserializeMsalV3(File.Exists(cacheFile) ? File.ReadAllBytes(cacheFile) : null));
			PublicClientApplication.UserTokenCache.SetAfterAccess(args =>
			{
				if (args.HasStateChanged)
					File.WriteAllBytes(cacheFile, args.TokenCache.SerializeMsalV3());
			});
#endif
		}
		return (await PublicClientApplication.GetAccountsAsync()).FirstOrDefault();
	}

	/// <summary>
	/// Signs in with the cached account; throws MsalUiRequiredException when there is none.
	/// </summary>
	public async Task<AuthenticationResult> SignInUserFromCacheAsync(string[] scopes)
	{
		IAccount account = await InitializePublicClientAppAsync()
			?? throw new MsalUiRequiredException(MsalError.UserNullError, "No account in the token cache");
		AuthResult = await PublicClientApplication.AcquireTokenSilent(scopes, account).ExecuteAsync();
		return AuthResult;
	}

	/// <summary>
	/// Signs in through the sign-in page, shown by the platform's browser.
	/// </summary>
	public async Task<AuthenticationResult> SignInUserInteractivelyAsync(string[] scopes)
	{
		await InitializePublicClientAppAsync();
		var builder = PublicClientApplication.AcquireTokenInteractive(scopes);
#if ANDROID || IOS
		builder = builder.WithParentActivityOrWindow(PlatformConfig.Instance.ParentWindow);
#else
		builder = builder.WithSystemWebViewOptions(new SystemWebViewOptions { OpenBrowserAsync = uri => Launcher.Default.OpenAsync(uri) });
#endif
		AuthResult = await builder.ExecuteAsync();
		return AuthResult;
	}

	public async Task SignOutUserAsync()
	{
		await InitializePublicClientAppAsync();
		foreach (IAccount account in await PublicClientApplication.GetAccountsAsync())
		{
			await PublicClientApplication.RemoveAsync(account);
		}
		AuthResult = null;
	}
}
