namespace MAUI.MSALClient;

/// <summary>
/// What the platform hands to the sign-in: its redirect URI and the window that shows the sign-in.
/// </summary>
public class PlatformConfig
{
	public static PlatformConfig Instance { get; } = new();

	public string RedirectUri { get; set; }

	public object ParentWindow { get; set; }
}
