using System.Diagnostics;
using System.Reflection;
using MAUI.MSALClient;
using PhoneHost;
using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// A fresh stubs/ActApi for each test class, on the address the app's appsettings.json names.
/// </summary>
public sealed class Backend : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly Process process;

    public Backend()
    {
        string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".aspnet/dev-certs/trust");
        if (Environment.GetEnvironmentVariable("SSL_CERT_DIR") == null)
            Environment.SetEnvironmentVariable("SSL_CERT_DIR", trust + ":/usr/lib/ssl/certs");
        if (Ping())
            throw new InvalidOperationException("Something already serves https://localhost:7138: stop it, the tests start their own stubs/ActApi");
        string dll = Path.Combine(Root, "stubs/ActApi/bin", new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name, "net10.0/ActApi.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, e) => { lock (Log) Log.Add(e.Data ?? ""); };
        process.BeginOutputReadLine();
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
            if (Ping())
                return;
        throw new InvalidOperationException("stubs/ActApi did not start");
    }

    static bool Ping()
    {
        using var http = new HttpClient();
        try { return http.GetAsync("https://localhost:7138/Ping").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    public List<string> Log { get; } = new();

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }
}

[CollectionDefinition("app", DisableParallelization = true)]
public class AppCollection { }

/// <summary>
/// The app started in stubs/PhoneHost for one user, with a phone data folder of its own.
/// </summary>
public sealed class AppSession : IDisposable
{
    public Phone Phone { get; }
    public string Folder { get; }

    AppSession(Phone phone, string folder) => (Phone, Folder) = (phone, folder);

    public static AppSession Start(string user, string folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("qualaren-phone-").FullName;
        QualaRen.App.user = null;
        // A phone starts in its own culture, not in the language the previous app chose.
        typeof(QualaRen.App).Assembly.GetType("QualaRen.Resources.Languages.Strings")!.GetProperty("Culture", BindingFlags.Static | BindingFlags.NonPublic)!
            .SetValue(null, System.Globalization.CultureInfo.InvariantCulture);
        // One sign-in client serves the process; a new phone gets its own token cache file.
        var helper = PublicClientSingleton.Instance.MSALClientHelper;
        typeof(MSALClientHelper).GetProperty(nameof(MSALClientHelper.PublicClientApplication))!.SetValue(helper, null);
        typeof(MSALClientHelper).GetProperty(nameof(MSALClientHelper.AuthResult))!.SetValue(helper, null);
        return new AppSession(Phone.Start(folder, user), folder);
    }

    public T Get<T>() => Phone.MauiApp.Services.GetRequiredService<T>();

    public Task<T> OnUI<T>(Func<Task<T>> func) => Phone.UI.Run(func);

    public async Task SignIn()
    {
        Assert.True(await Phone.WaitFor("[Kirjaudu]"), Phone.Show());
        Assert.True(await Phone.Tap("Kirjaudu"));
        Assert.True(await Phone.WaitFor("menu:", 40), Phone.Show());
    }

    /// <summary>
    /// Waits until the condition holds, or fails with the screen.
    /// </summary>
    public async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            if (await Phone.UI.Run(() => Task.FromResult(condition())))
                return;
        Assert.Fail("Timed out; the screen shows:\n" + Phone.Show());
    }

    /// <summary>
    /// Waits until the backend's state satisfies the condition (checked off the UI thread).
    /// </summary>
    public async Task UntilServer(Func<Task<bool>> condition, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            if (await condition())
                return;
        Assert.Fail("Timed out waiting for the backend; the screen shows:\n" + Phone.Show());
    }

    /// <summary>
    /// Ends the app as closing it on the phone would: its timers and hub connection stop.
    /// </summary>
    public void Dispose()
    {
        static void StopTimers(object owner)
        {
            foreach (var field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(System.Timers.Timer)))
                (field.GetValue(owner) as System.Timers.Timer)?.Stop();
        }
        StopTimers(Get<MainPageViewModel>());
        StopTimers(Get<SurveyViewModel>());
        var hub = Get<QualaRen.Services.HubService>();
        hub.DisconnectToSignalR().Wait();
        foreach (string handlers in new[] { "DataUpdateReceived", "DataDeleteReceived" })
            typeof(QualaRen.Services.HubService).GetField(handlers, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(hub, null);
        // The language manager outlives the app in this process; the closed app's pages and view
        // models stop listening to it.
        typeof(QualaRen.Helpers.LocalizationResourceManager).GetField("PropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(QualaRen.Helpers.LocalizationResourceManager.Instance, null);
        Phone.Stop();
    }
}
