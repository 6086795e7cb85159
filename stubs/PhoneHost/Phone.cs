// Stands in for the phone: starts the app the way MainApplication does (MauiProgram.CreateMauiApp),
// creates its window and drives its pages as a user's taps would.
using System.Reflection;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace PhoneHost;

public class Phone
{
    public MainThreadDispatcher UI { get; } = new();
    public HostLauncher Launcher { get; }
    public HostGeolocation Geolocation { get; }
    public HostConnectivity Connectivity { get; } = new();
    public MauiApp MauiApp { get; private set; }
    public Window Window { get; private set; }
    public string User { get; set; }

    Phone(string user, double latitude, double longitude)
    {
        User = user;
        Launcher = new HostLauncher(() => User);
        Geolocation = new HostGeolocation(latitude, longitude);
    }

    /// <summary>
    /// Installs the platform services, builds the app and opens its window. dataFolder holds what
    /// the phone keeps between starts (preferences, the sign-in cache, app files).
    /// </summary>
    public static Phone Start(string dataFolder, string user, double latitude = 60.4100, double longitude = 25.0900)
    {
        var phone = new Phone(user, latitude, longitude);
        Directory.CreateDirectory(dataFolder);
        DispatcherProvider.SetCurrent(phone.UI);
        Essentials.Install(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", new FilePreferences(Path.Combine(dataFolder, "preferences.json")));
        Essentials.Install(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Essentials.Install(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", phone.Connectivity);
        Essentials.Install(typeof(Microsoft.Maui.Devices.Sensors.Geolocation), "SetDefault", phone.Geolocation);
        Essentials.Install(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", new HostAppInfo());
        Essentials.Install(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", new HostFileSystem(dataFolder));
        Essentials.Install(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", phone.Launcher);
        Essentials.Install(typeof(Microsoft.Maui.Devices.DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
        typeof(MainThread).GetMethod("SetCustomImplementation", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => !phone.UI.IsDispatchRequired), (Action<Action>)(action => phone.UI.Dispatch(action))]);
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new HostFontNamedSizeService());

        phone.UI.Run(() =>
        {
            phone.MauiApp = QualaRen.MauiProgram.CreateMauiApp();
            IPlatformApplication.Current = new HostApplication(phone.MauiApp.Services, null);
            var app = phone.MauiApp.Services.GetRequiredService<IApplication>();
            IPlatformApplication.Current = new HostApplication(phone.MauiApp.Services, app);
            var context = new MauiContext(new DialogServices(phone.MauiApp.Services, phone));
            ((Application)app).Handler = new HostHandler(context);
            phone.Window = (Window)app.CreateWindow(new ActivationState(context));
            phone.Window.Handler = new HostHandler(context);
            // As the platform's window does: the shell is shown, and its alerts reach the window's
            // alert manager, which asks the window's services for the dialogs.
            ((IVisualElementController)phone.Window.Page).IsPlatformEnabled = true;
            var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(phone.Window);
            alerts.GetType().GetMethod("Subscribe")!.Invoke(alerts, null);
            Send(phone.Window.Page, "SendAppearing");
            phone.Shell.Navigated += (s, e) => phone.Refresh();
            phone.Refresh();
        }).Wait();
        return phone;
    }

    public Shell Shell => Window?.Page as Shell;

    readonly List<Dialog> dialogs = new();

    /// <summary>
    /// The open alert or action sheet on top, if any.
    /// </summary>
    public Dialog Dialog { get { lock (dialogs) return dialogs.LastOrDefault(); } }

    /// <summary>
    /// Opens a dialog; it stays until one of its buttons is tapped, and that button's text answers it.
    /// </summary>
    Task<T> Open<T>(string title, string message, IEnumerable<string> buttons, Func<string, T> result)
    {
        var answer = new TaskCompletionSource<T>();
        Dialog dialog = null;
        dialog = new Dialog(title, message, buttons.Where(b => b != null).ToList(), text =>
        {
            lock (dialogs) dialogs.Remove(dialog);
            answer.SetResult(result(text));
        });
        lock (dialogs) dialogs.Add(dialog);
        return answer.Task;
    }

    /// <summary>
    /// The window's services with the two dialogs that the app shows: the alert (accept gives true)
    /// and the action sheet (the tapped button's text, cancel included).
    /// </summary>
    class DialogServices(IServiceProvider services, Phone phone) : IKeyedServiceProvider
    {
        public object GetService(Type serviceType) => services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((page, alert) =>
                phone.Open(alert.Title, alert.Message, [alert.Accept, alert.Cancel], text => text == alert.Accept)),
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((page, sheet) =>
                phone.Open(sheet.Title, null, sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel), text => text)),
            _ => ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey)
        };

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? ((IKeyedServiceProvider)services).GetRequiredKeyedService(serviceType, serviceKey);
    }

    Page shownPage;

    /// <summary>
    /// What the platform does when a shell content is shown: creates its page and tells the pages
    /// that one appears and the other disappears.
    /// </summary>
    void Refresh()
    {
        var content = Shell?.CurrentItem?.CurrentItem?.CurrentItem;
        if (content != null)
            ((IShellContentController)content).GetOrCreateContent();
        var page = Shell?.CurrentPage;
        if (page == shownPage)
            return;
        Send(shownPage, "SendDisappearing");
        shownPage = page;
        Send(page, "SendAppearing");
    }

    /// <summary>
    /// The page the user sees: the top of the navigation stack of the current shell content.
    /// </summary>
    public Page CurrentPage => UI.IsDispatchRequired ? UI.Run(() => Task.FromResult(CurrentPage)).Result : Shown();

    Page Shown()
    {
        Refresh();
        return Shell?.CurrentPage;
    }

    static void Send(object target, string method) =>
        target?.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, System.Type.EmptyTypes)?.Invoke(target, null);

    /// <summary>
    /// Taps what shows the text: a button, a radio button, a switch, a list item or an expander's header;
    /// while a dialog is open, only one of its buttons.
    /// </summary>
    public Task<bool> Tap(string text) => UI.Run(() => Task.FromResult(Dialog is { } dialog ? Screen.Answer(dialog, text) : Screen.Tap(CurrentPage, text)));

    public Task<bool> Type(string field, string text) => UI.Run(() => Task.FromResult(Dialog == null && Screen.Type(CurrentPage, field, text)));

    public Task<bool> Pick(string item) => UI.Run(() => Task.FromResult(Dialog == null && Screen.Pick(CurrentPage, item)));

    /// <summary>
    /// Opens a flyout menu entry by its title.
    /// </summary>
    public Task<bool> Menu(string title) => UI.Run(async () =>
    {
        var content = Shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items).FirstOrDefault(c => c.Title == title && c.IsVisible);
        if (content == null || Dialog != null || !Shell.FlyoutItems().Contains(content))
            return false;
        // As tapping the flyout entry does.
        ((IShellController)Shell).OnFlyoutItemSelected(content);
        await Task.Delay(100);
        return true;
    });

    public Task<bool> Back() => UI.Run(async () =>
    {
        if (Dialog != null)
            return false;
        await Shell.GoToAsync("..");
        return true;
    });

    public string Show() => UI.Run(() => { Refresh(); return Task.FromResult(Screen.Render(this)); }).Result;

    /// <summary>
    /// Waits until the screen shows the text, or the time is up.
    /// </summary>
    public async Task<bool> WaitFor(string text, int seconds = 20)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; await Task.Delay(200))
            if (Show().Contains(text))
                return true;
        return false;
    }

    public void Stop() => UI.Run(() => (MauiApp as IDisposable)?.Dispose()).Wait();
}

/// <summary>
/// An alert or action sheet as the screen shows it; Answer closes it with a button's text.
/// </summary>
public record Dialog(string Title, string Message, List<string> Buttons, Action<string> Answer);

static class ShellExtensions
{
    /// <summary>
    /// The flyout's visible entries (the role's menu); none where the shown page turns the flyout off.
    /// </summary>
    public static List<ShellContent> FlyoutItems(this Shell shell) =>
        ((IFlyoutView)shell).FlyoutBehavior == FlyoutBehavior.Disabled ? new() :
        shell.Items.Where(i => i.FlyoutItemIsVisible && i.IsVisible).SelectMany(i => i.Items).SelectMany(s => s.Items)
            .Where(c => c.FlyoutItemIsVisible && c.IsVisible).ToList();
}
