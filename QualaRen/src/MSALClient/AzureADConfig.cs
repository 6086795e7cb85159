namespace MAUI.MSALClient;

/// <summary>
/// The "AzureAD" section of the embedded appsettings.json.
/// </summary>
public class AzureADConfig
{
	public string Instance { get; set; }
	public string TenantId { get; set; }
	public string ClientId { get; set; }
	public string AndroidRedirectUri { get; set; }
	public string iOSRedirectUri { get; set; }
	public string CacheFileName { get; set; }
}
