namespace QualaRen.Helpers;

/// <summary>
/// Resolves services from the app's container (MauiProgram) where constructor injection can't reach.
/// </summary>
public static class ServiceHelper
{
	public static T GetService<T>() => IPlatformApplication.Current.Services.GetService<T>();
}
