/*
 * The iOS application delegate builds the whole app by calling MauiProgram.CreateMauiApp.
 */
using Foundation;

namespace QualaRen;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
