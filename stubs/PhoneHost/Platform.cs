// Stands in for the phone's platform: the MAUI services that plain net10.0 lacks, kept as small as
// the app's calls need. It holds no app logic.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;

namespace PhoneHost;

/// <summary>
/// The UI thread: one thread that runs dispatched work in order, with a synchronization context so
/// awaits come back to it.
/// </summary>
public class MainThreadDispatcher : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;

    public MainThreadDispatcher()
    {
        thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception from dispatched work is printed and the loop goes on, so the app
                // keeps running where an unhandled exception on a phone's UI thread would end it.
                try { action(); }
                catch (Exception ex) { Console.WriteLine($"[ui thread] {ex.GetType().Name}: {ex.Message}"); }
            }
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    class Context(MainThreadDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => dispatcher.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (dispatcher.IsDispatchRequired)
                dispatcher.Run(() => d(state)).Wait();
            else
                d(state);
        }
        public override SynchronizationContext CreateCopy() => this;
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        // Always reports the work as queued; nothing here ever refuses it.
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher GetForCurrentThread() => this;

    /// <summary>
    /// Runs a function on the UI thread and waits for it, awaits included.
    /// </summary>
    public Task<T> Run<T>(Func<Task<T>> func)
    {
        var done = new TaskCompletionSource<T>();
        Dispatch(async () =>
        {
            try { done.SetResult(await func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public Task Run(Action action) => Run<bool>(() => { action(); return Task.FromResult(true); });

    class Timer(MainThreadDispatcher dispatcher) : IDispatcherTimer
    {
        System.Threading.Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

/// <summary>
/// Preferences kept in a JSON file, so a restart finds what was stored.
/// </summary>
public class FilePreferences(string file) : IPreferences
{
    readonly Dictionary<string, string> values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new();

    /// <summary>
    /// sharedName is ignored throughout: every key lives in one dictionary and one file, where
    /// MAUI's Preferences keeps a separate store for each shared name.
    /// </summary>
    public bool ContainsKey(string key, string sharedName = null) { lock (values) return values.ContainsKey(key); }
    public void Remove(string key, string sharedName = null) { lock (values) { values.Remove(key); Save(); } }
    public void Clear(string sharedName = null) { lock (values) { values.Clear(); Save(); } }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        lock (values)
        {
            if (value == null)
                values.Remove(key);
            else
                values[key] = value switch
                {
                    DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                    DateTimeOffset d => d.ToString("O"),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => value.ToString()
                };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        string text;
        lock (values)
            if (!values.TryGetValue(key, out text))
                return defaultValue;
        object value = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }

    void Save() => File.WriteAllText(file, JsonSerializer.Serialize(values));
}

public class HostDeviceInfo : IDeviceInfo
{
    public string Model => "PhoneHost";
    public string Manufacturer => "PhoneHost";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform { get; } = DevicePlatform.Create("PhoneHost");
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

public class HostConnectivity : IConnectivity
{
    /// <summary>
    /// Always reports Internet over WiFi and never raises ConnectivityChanged; the setter, which
    /// IConnectivity lacks, only changes the reported value.
    /// </summary>
    public NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
}

/// <summary>
/// The phone stands still at the position given on its command line.
/// </summary>
public class HostGeolocation(double latitude, double longitude) : IGeolocation
{
    public Location Position { get; set; } = new(latitude, longitude) { Timestamp = DateTimeOffset.UtcNow, Accuracy = 10 };
    public bool IsListeningForeground => false;
    public bool IsEnabled => true;
    public event EventHandler<GeolocationLocationChangedEventArgs> LocationChanged;
    public event EventHandler<GeolocationListeningFailedEventArgs> ListeningFailed;
    public Task<Location> GetLastKnownLocationAsync() => Task.FromResult(Position);
    public Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Position);
    /// <summary>
    /// Foreground listening never starts here: the call reports false, LocationChanged is never
    /// raised, and both lookups return the same fixed position, its timestamp taken at
    /// construction.
    /// </summary>
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
    public void StopListeningForeground() { }
}

public class HostAppInfo : IAppInfo
{
    public string PackageName => "com.pribenia.qualaren";
    public string Name => "QualaRen";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    public string BuildString => "1";
    public void ShowSettingsUI() => Console.WriteLine("[settings] the system settings of the app would open here");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

public class HostFileSystem(string dataFolder) : IFileSystem
{
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(dataFolder, "data")).FullName;
    static string Package(string name) => Path.Combine(AppContext.BaseDirectory, "Raw", name);
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Package(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Package(filename)));
}

public class HostDeviceDisplay : IDeviceDisplay
{
    /// <summary>
    /// KeepScreenOn is only stored, and the display info is fixed, so MainDisplayInfoChanged is
    /// never raised.
    /// </summary>
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new(1080, 2340, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
}

/// <summary>
/// The phone's browser and file viewer. For the sign-in page it signs in the user named on the
/// host's command line and follows the redirect back to the app; other addresses are printed.
/// </summary>
public class HostLauncher(Func<string> user) : ILauncher
{
    static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
    public List<string> Opened { get; } = new();

    /// <summary>
    /// Every address counts as openable; nothing is checked against installed apps.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    public async Task<bool> OpenAsync(Uri uri)
    {
        Opened.Add(uri.ToString());
        if (uri.AbsolutePath.EndsWith("/oauth2/v2.0/authorize"))
        {
            Console.WriteLine($"[browser] sign-in page: signing in as {user()}");
            var page = await http.GetAsync(uri + "&username=" + Uri.EscapeDataString(user()));
            string html = await page.Content.ReadAsStringAsync();
            var form = Regex.Match(html, "<form method=\"post\" action=\"([^\"]+)\">");
            if (page.Headers.Location == null && !form.Success)
                return false;
            // The page answers with a redirect or a form to post back to the app; the app listens
            // for it only once the browser is open, so it is sent after this returns.
            _ = Task.Run(async () =>
            {
                for (int attempt = 0; attempt < 300; attempt++, await Task.Delay(100))
                {
                    try
                    {
                        if (form.Success)
                            await http.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), new FormUrlEncodedContent(
                                Regex.Matches(html, "name=\"([^\"]+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value))));
                        else
                            await http.GetAsync(page.Headers.Location);
                        return;
                    }
                    catch (HttpRequestException) { }
                }
            });
            return true;
        }
        Console.WriteLine($"[browser] {uri}");
        return true;
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Opened.Add(request.File.FullPath);
        Console.WriteLine($"[file viewer] {request.Title}: {request.File.FullPath}");
        return Task.FromResult(true);
    }
}

public class HostFontNamedSizeService : IFontNamedSizeService
{
    /// <summary>
    /// targetElementType and useOldSizes are ignored: every element gets the same fixed size for
    /// each name.
    /// </summary>
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 16, NamedSize.Large => 20,
        NamedSize.Title => 24, NamedSize.Subtitle => 18, NamedSize.Caption => 12, NamedSize.Header => 14, _ => 14
    };
}

public class HostApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; } = application;
}

public static class Essentials
{
    /// <summary>
    /// Installs an implementation through the Essentials type's own setter (internal on plain net10.0).
    /// </summary>
    public static void Install(Type essentials, string setter, object implementation) =>
        essentials.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);
}

/// <summary>
/// A handler with no native view: it only hands the app's services (MauiContext) to the elements
/// below it, as the platform's application and window handlers do.
/// </summary>
public class HostHandler : ElementHandler<IElement, object>
{
    /// <summary>
    /// With an empty mapper and a bare object as platform element, no property change is applied to
    /// any native view.
    /// </summary>
    public HostHandler(IMauiContext context) : base(new PropertyMapper<IElement, HostHandler>())
    {
        SetMauiContext(context);
    }

    protected override object CreatePlatformElement() => new();
}
