/*
 * Launcher activity that connects Android intents, permissions and notification channels to the
 * MAUI app. Notification taps and button actions are read from intent extras and actions. They are
 * either saved to Preferences ("NavigateTo", "SendEnrollment", "SendEnrollmentRequestedTime") for
 * later handling or handled at once through Shell navigation and MainPageViewModel. OnCreate
 * starts MSAL sign-in and makes sure the base channels exist. OnActivityResult finishes MSAL
 * logins, applies ringtone-picker results and creates the critical channels. Channel IDs are
 * static NotificationEvent fields that are reloaded from Preferences, so CreateNotificationChannel
 * must run before they are used.
 */
using Microsoft.Identity.Client;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Media;
using Android.OS;
using Android.Views;
using Java.Lang;
using QualaRen.Helpers;
using MAUI.MSALClient;
using QualaRen.Platforms.Android.Services;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using QualaRen.View;
using QualaRen.ViewModels;
using AndroidX.Core.App;
using QualaRen.Models;
using AndroidX.Core.Content;
using Android.Webkit;
using ActDataModels.Models;
using static Android.Provider.Settings;

namespace QualaRen;

/// <summary>
/// MainLauncher makes this the app's entry activity. The listed ConfigurationChanges stop rotation,
/// resizing, density and UI-mode changes from recreating the activity, so OnCreate and its MSAL
/// initialization do not run again on each rotation.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    /// <summary>
    /// Request code passed to ActivityCompat.RequestPermissions. The answer comes back through
    /// OnRequestPermissionsResult, which forwards every code to MAUI.
    /// </summary>
    public static int REQUEST_POSTNOTIFICATIONS = 10023;
    /// <summary>
    /// An activity result with this request code makes OnActivityResult call
    /// CreateCriticalNotificationChannels, whatever the result code.
    /// </summary>
    public static int REQUEST_DONOTDISTURB_BYPASS = 11111;

    /// <summary>
    /// Static, so it outlives the activity. It is only refreshed in StartBackgroundServices, and
    /// only when Preferences holds a "DeviceToken" key.
    /// </summary>
    static string _deviceToken;
    SmsReceiver sms;
    /// <summary>
    /// Array form needed by ActivityCompat.RequestPermissions.
    /// </summary>
    string[] requestPermission = { Manifest.Permission.PostNotifications };

    public MainActivity()
    {
    }

    /// <summary>
    /// Async void, so the framework does not wait for it. Unless sign-in throws, the whole body
    /// runs synchronously because the only await is inside the catch.
    /// </summary>
    protected override async void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        //// Kokeillaan avaimella, jos kyseessä on notifikaation kautta avautuminen
        if (this.Intent.Extras != null)
        {
            // Starts empty, so a launch that has extras but no "object_type" key overwrites any
            // earlier "NavigateTo" value with an empty string.
            string navigateTo = string.Empty;
            foreach (var key in this.Intent.Extras.KeySet())
            {
                // If several keys exist, only "object_type" matters, and its value is the last one
                // kept.
                var value = this.Intent.Extras.GetString(key);
                Android.Util.Log.Debug("OnCreate: Notifikaatiota klikattu", $"Key: {key} Value: {value}");

                if (key.Equals("object_type"))
                {
                    navigateTo = value;
                }
            }
            // OnCreate only records the target here. OnNewIntent, by contrast, also navigates
            // directly.
            Preferences.Set("NavigateTo", navigateTo);
        }

        Microsoft.Maui.ApplicationModel.Platform.Init(this, savedInstanceState);

        
        //// Pitää vielä ilmoittaa käyttäjän sisääntulon redirect-url joka on eri xamarin native platformeilla
        PlatformConfig.Instance.RedirectUri = PublicClientSingleton.Instance.MSALClientHelper.AzureADConfig.AndroidRedirectUri;
        // MSAL's interactive login starts its UI from this activity. Its result returns through
        // OnActivityResult via AuthenticationContinuationHelper.
        PlatformConfig.Instance.ParentWindow = this;

        try
        {
            // Task.Run moves the async MSAL initialization to a thread-pool thread, so blocking on
            // .Result does not deadlock on the UI thread's context. Failures come out wrapped in
            // an AggregateException, which the System.Exception catch also handles.
            IAccount account = Task.Run(async () =>
            {
                var result = await PublicClientSingleton.Instance.MSALClientHelper.InitializePublicClientAppAsync();
                return result;
            }).Result;
        }
        catch (System.Exception ex)
        {
            // After this log completes, the rest of OnCreate still runs, so channels, permissions
            // and intent actions are handled even when sign-in fails.
            await App.LogException(ex, message: $"Ongelma tunnistautumisessa");
        }
        
        // Runs before the permission request and before any notification can be posted. It also
        // loads persisted channel IDs into the static fields.
        CreateNotificationChannel();

        // The POST_NOTIFICATIONS runtime permission exists only from Android 13 (Tiramisu). Older
        // versions need no request.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu && !CheckPermissionGranted(Manifest.Permission.PostNotifications))
        {
            RequestPostNotificationsPermission();
        }

        //// Kokeillaan, jos kyseessä on ilmoittautumisactioni, joka tuli ulos MainActivityn kautta eikä NotificationActionReceiver:in kautta.
        switch (this.Intent.Action)
        {
            // The stored value is the action string itself, so later code tells accept from
            // decline by comparing "SendEnrollment" with these two strings. The time is local
            // DateTime.Now.
            case "ACCEPT_ACTION":
                Console.WriteLine("NOTIFICATION ACCEPT_ACTION SELECTED!! HandleNotificationAction()");
                Preferences.Set("SendEnrollment", this.Intent.Action);
                Preferences.Set("SendEnrollmentRequestedTime", DateTime.Now);
                break;
            case "DECLINE_ACTION":
                Console.WriteLine("NOTIFICATION DECLINE_ACTION SELECTED!! HandleNotificationAction()");
                Preferences.Set("SendEnrollment", this.Intent.Action);
                Preferences.Set("SendEnrollmentRequestedTime", DateTime.Now);
                break;
        }
        
        // Once the launch intent has been processed, every notification the app has posted is
        // removed.
        NotificationManagerCompat.From(Android.App.Application.Context).CancelAll();
    }


    /// <summary>
    /// Runs when the user leaves by choice, for example with Home. Any exception while clearing
    /// notifications is swallowed, so leaving the app never fails because of it.
    /// </summary>
    protected override void OnUserLeaveHint()
    {
        try
        {
            NotificationManagerCompat.From(Android.App.Application.Context).CancelAll();
        }
        catch (System.Exception)
        {
        }
    }


    // Klikattaessa foreground Android-taustapalvelun push-notifikaatiota aktivitettia priorisoidaan eli tänne tullaan. Myös aktivoitumattomassa serviceActionissa.
    protected async override void OnNewIntent(Intent intent)
    {
        // The activity's own Intent property still holds the launch intent. Everything below reads
        // the intent parameter instead.
        base.OnNewIntent(intent);

        // Käsitellään nappi action ja sitten palataan normaali logiikkaan
        if (intent.Action != null)
        {
            // The button action is handled first. Extras are then examined as well, so one intent
            // can do both.
            await HandleNotificationAction(intent);
        }

        // Extra avainparien tutkiminen
        if (intent.Extras != null)
        {
            string navigateTo = string.Empty;
            foreach (var key in intent.Extras.KeySet())
            {
                var value = intent.Extras.GetString(key);
                Android.Util.Log.Debug("OnNewIntent: Notifikaatiota klikattu", $"Key: {key} Value: {value}");
                if (key.Equals("object_type"))
                {
                    navigateTo = value;
                }
            }
            Preferences.Set("NavigateTo", navigateTo);
            // Only the "Survey" target causes navigation, and only when a user is signed in. Other
            // values are just stored.
            if (navigateTo == "Survey" && App.user != null)
            {
                // Staff users are always navigated, even if already on SurveyPage, and
                // "NavigateTo" stays set.
                if (App.user.Role.Name == UserInfo.staffRole.Key)
                {
                    await Shell.Current.GoToAsync("//SurveyPage");
                } else
                {
                    // Other roles are navigated only when not already on SurveyPage. If they
                    // already are, the key is removed so the stored target is not acted on again.
                    if (Shell.Current.CurrentPage is not SurveyPage)
                    {
                        SurveyPage surveyPage = ServiceHelper.GetService<SurveyPage>();
                        await Shell.Current.GoToAsync("//SurveyPage", true);
                    } else
                    {
                        Preferences.Remove("NavigateTo");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Notifications are cleared first, then one of three paths runs. With no signed-in user, the
    /// action is stored. A role without the crew key is logged and ignored. A crew user has the
    /// enrollment sent at once. The finally block resets IsBusy on every path, including both early
    /// returns.
    /// </summary>
    private async Task HandleNotificationAction(Intent intent)
    {
        // Resolved before the try so the finally block can always reach it.
        MainPageViewModel mainPageViewModel = ServiceHelper.GetService<MainPageViewModel>();

        try
        {
            NotificationManagerCompat.From(Android.App.Application.Context).CancelAll();

            // Before sign-in the action waits in preferences, as in OnCreate, for the UI timer.
            if (App.user == null)
            {
                Preferences.Set("SendEnrollment", intent.Action);
                Preferences.Set("SendEnrollmentRequestedTime", DateTime.Now);
                return;
            }

            // A substring match, so any role name containing the crew key passes. OnNewIntent's
            // staff check uses exact equality instead.
            if (!App.user.Role.Name.Contains(UserInfo.crewRole.Key))
            {
                Console.WriteLine($"NOTIFICATION ACTION SELECTED BUT NOT HANDLED IN ROLE: {App.user.Role.Name}");
                return;
            }

            APIService apiservice = ServiceHelper.GetService<APIService>();

            mainPageViewModel.IsBusy = true;
            // HandleEnrollmentActionRequest takes the shared enrollment semaphore itself.
            await MainPageViewModel.HandleEnrollmentActionRequest(intent.Action, apiservice);
        }
        catch (System.Exception ex)
        {
            await App.LogException(ex, message: $"Ongelma notifikaation kautta ilmoittautumisessa");
        }
        finally
        {
            mainPageViewModel.IsBusy = false;
        }
    }


    /// <summary>
    /// Only on API 26+, where StartForegroundService exists, and only for users whose role contains
    /// the unit key. Async void, so callers return before the charger alert is shown or closed.
    /// </summary>
    public async static void StartBackgroundServices()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26) && App.user != null && App.user.Role.Name.Contains(UserInfo.unitRole.Key))
        {
            var intent = new Intent(Android.App.Application.Context, typeof(BackgroundService));
            Android.App.Application.Context.StartForegroundService(intent);

            // Without the key, any token already held in _deviceToken is kept.
            if (Preferences.ContainsKey("DeviceToken"))
            {
                _deviceToken = Preferences.Get("DeviceToken", "");
            }
            // Any source other than AC or USB, such as Battery, Wireless or None, brings up the
            // charger tip.
            if (Battery.Default.PowerSource != BatteryPowerSource.AC && Battery.Default.PowerSource != BatteryPowerSource.Usb)
            {
                await Shell.Current.DisplayAlert(Strings.Tip, Strings.ConnectToCharger, "OK");
            }

        }
    }

    /// <summary>
    /// Starts the arrival-estimation foreground service for users whose role contains the crew key,
    /// on API 26+.
    /// </summary>
    public static void StartArriveEstimationService()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26) && App.user != null && App.user.Role.Name.Contains(UserInfo.crewRole.Key))
        {
            Intent intent = new Intent(Android.App.Application.Context, typeof(ArriveTimeEstimationUpdateService));
            Android.App.Application.Context.StartForegroundService(intent);
        }
    }
    /// <summary>
    /// Sends a "STOP_SERVICE" action through StartService, which leaves stopping to the service
    /// itself. The same role check applies, so if App.user is already null when this is called, no
    /// stop intent is sent.
    /// </summary>
    public static void StopArriveEstimationService()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26) && App.user != null && App.user.Role.Name.Contains(UserInfo.crewRole.Key))
        {
            Intent intent = new Intent(Android.App.Application.Context, typeof(ArriveTimeEstimationUpdateService));
            intent.SetAction("STOP_SERVICE");
            Android.App.Application.Context.StartService(intent);
        }
    }


    /// <summary>
    /// True only for Permission.Granted. Any other result gives false.
    /// </summary>
    public bool CheckPermissionGranted(string Permissions)
    {
        Permission permissionResult = ContextCompat.CheckSelfPermission(this, Permissions);
        if (permissionResult != Permission.Granted)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// The outcome arrives asynchronously in OnRequestPermissionsResult under
    /// REQUEST_POSTNOTIFICATIONS.
    /// </summary>
    void RequestPostNotificationsPermission()
    {
        if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Manifest.Permission.PostNotifications))
        {
            ActivityCompat.RequestPermissions(this, requestPermission, REQUEST_POSTNOTIFICATIONS);
        }
        else
        {
            ActivityCompat.RequestPermissions(this, requestPermission, REQUEST_POSTNOTIFICATIONS);
        }
    }


    // Ääni valinnan tulokset
    protected async override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        try
        {
            //// file picking/MSAL login logic:
            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, data);

            // Notifikaatiokanavien äänivalinta. UI
            //// Normaali kyselyt
            if (requestCode == int.Parse(ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID))
            {
                // A cancelled picker changes nothing. The view model is refreshed from the sound
                // the channel really has, so the settings page matches the system.
                if (resultCode != Result.Ok)
                {
                    NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                    NotificationChannel notificationChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID);

                    Android.Net.Uri sound = notificationChannel.Sound;
                    Ringtone ringtone = RingtoneManager.GetRingtone(this, sound);

                    SettingsViewModel settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                    // GetTitle turns the sound URI into a readable name for the settings page.
                    settingsViewModel.NotificationSoundForSurvey = ringtone.GetTitle(this);
                }
            }
            //// Kriittiset kyselyt
            else if (requestCode == int.Parse(ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID))
            {
                if (resultCode != Result.Ok)
                {
                    NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                    NotificationChannel notificationChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID);

                    Android.Net.Uri sound = notificationChannel.Sound;
                    Ringtone ringtone = RingtoneManager.GetRingtone(this, sound);

                    SettingsViewModel settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                    settingsViewModel.NotificationSoundForCriticalSurvey = ringtone.GetTitle(this);

                    // Also reflects the channel's current DND-bypass flag as the system reports
                    // it.
                    settingsViewModel.NotificationForCriticalSurveyCanBypassDND = notificationChannel.CanBypassDnd();
                }
            }
            //// Tehtävät
            else if (requestCode == int.Parse(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID))
            {
                if (resultCode != Result.Ok)
                {
                    NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                    NotificationChannel notificationChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);

                    Android.Net.Uri sound = notificationChannel.Sound;
                    Ringtone ringtone = RingtoneManager.GetRingtone(this, sound);

                    SettingsViewModel settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                    settingsViewModel.NotificationSoundForMission = ringtone.GetTitle(this);
                }
                else
                {
                    // On success the picked sound URI is read from the picker's result extra. The
                    // picker returns null for the silent choice, and that case shows the alert
                    // below instead.
                    Android.Net.Uri uri = (Android.Net.Uri)data.GetParcelableExtra(RingtoneManager.ExtraRingtonePickedUri);
                    if (uri != null)
                    {
                        NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                        // Android does not let an app change an existing channel's sound.
                        // Recreating a deleted channel under the same ID brings its old settings
                        // back. So the old channel is deleted and a new one is made under a fresh
                        // ID.
                        notificationManager.DeleteNotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);

                        char[] charArray = ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID.ToCharArray();
                        string alphas = ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID.Substring(0, 4);
                        int nums = 1;
                        // The new ID is the first four characters plus a counter. For example,
                        // "1000" becomes "10001". Next time, Substring(4) gives "1", which becomes
                        // 2, so the ID is "10002".
                        if (charArray.Length == 4)
                        {
                            ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID = alphas + nums.ToString();
                        } else
                        {
                            nums = int.Parse(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID.Substring(4));
                            nums++;
                            ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID = alphas + nums.ToString();
                        }
                        // The static field changes the ID for the running process. The preference
                        // lets CreateNotificationChannel load the same ID on the next start.
                        Preferences.Set("MISSIONS_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
                        var channel = new NotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID, Strings.Missions, NotificationImportance.Max);
                        // Marks the sound as a notification sonification, so Android plays it
                        // through the notification audio stream.
                        AudioAttributes audioAttributes = new AudioAttributes.Builder().SetContentType(AudioContentType.Sonification).SetUsage(AudioUsageKind.Notification).Build();

                        channel.SetSound(uri, audioAttributes);
                        notificationManager.CreateNotificationChannel(channel);

                        // Read back from the manager, so the title shown is the sound the system
                        // actually stored.
                        NotificationChannel notificationChannelNew = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
                        Android.Net.Uri sound = notificationChannelNew.Sound;
                        Ringtone ringtone = RingtoneManager.GetRingtone(this, sound);

                        SettingsViewModel settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                        settingsViewModel.NotificationSoundForMission = ringtone.GetTitle(this);
                    }
                    else
                    {
                        await Shell.Current.DisplayAlert("Ongelma", "Äänivalinta ei antanut tulosta", "Ok");
                    }
                } // End Missions sounds OnActivityResult
            }
            //// Kriittiset tehtävät
            else if (requestCode == int.Parse(ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID))
            {
                if (resultCode != Result.Ok)
                {
                    NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                    NotificationChannel notificationChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID);

                    Android.Net.Uri sound = notificationChannel.Sound;
                    Ringtone ringtone = RingtoneManager.GetRingtone(this, sound);

                    SettingsViewModel settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                    settingsViewModel.NotificationSoundForCriticalMission = ringtone.GetTitle(this);

                    settingsViewModel.NotificationForCriticalMissionCanBypassDND = notificationChannel.CanBypassDnd();
                }
            }
            else if (requestCode == REQUEST_DONOTDISTURB_BYPASS)
            {
                // The result code is not checked. CreateCriticalNotificationChannels checks
                // notification-policy access itself and does nothing without it.
                CreateCriticalNotificationChannels();
            }
        }
        catch (System.Exception ex)
        {
            // Any failure above, such as a missing channel or a bad ID parse, is logged instead of
            // crashing the activity.
            await App.LogException(ex, "Error", "", "OK");
        }
    }

    /// <summary>
    /// Below API 23 there are no runtime permissions, and neither MAUI nor the base class is
    /// called.
    /// </summary>
    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
    {
        // Permission results go to MAUI's Platform so its pending permission requests complete.
        if (OperatingSystem.IsOSPlatformVersionAtLeast("android", 23)) // or minSdkVersion >= 23
        {
            Microsoft.Maui.ApplicationModel.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }


    void CreateNotificationChannel()
    {
        // The persisted ID is used if present. Otherwise the field keeps its current value.
        ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID = Preferences.Get("MISSIONS_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
        ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID = Preferences.Get("SURVEY_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID);

        // Notification channels exist only from API 26. On older versions only the IDs are loaded.
        if (OperatingSystem.IsOSPlatformVersionAtLeast("android", 26))
        {
            NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
            NotificationChannel channel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
            // Channels are created only when missing. An existing channel keeps the user's sound
            // and importance settings.
            if (channel == null)
            {
                channel = new NotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID, Strings.Missions, NotificationImportance.Max);
                notificationManager.CreateNotificationChannel(channel);
            }

            NotificationChannel channelPublicSurvey = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID);
            if (channelPublicSurvey == null)
            {
                channelPublicSurvey = new NotificationChannel(ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID, Strings.Surveys, NotificationImportance.Default);
                notificationManager.CreateNotificationChannel(channelPublicSurvey);
            }
        }
    }
    /// <summary>
    /// Creates the critical mission and survey channels with DND bypass, but only after
    /// notification-policy access is granted. Each copies the sound and audio attributes of its
    /// normal channel, so CreateNotificationChannel must have created those first. Otherwise the
    /// reads of channel.Sound and channelPublicSurvey.Sound fail.
    /// </summary>
    void CreateCriticalNotificationChannels()
    {
        ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID = Preferences.Get("MISSIONS_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
        ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID = Preferences.Get("SURVEY_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID);
        ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID = Preferences.Get("CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID);
        ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID = Preferences.Get("CRITICALSURVEY_NOTIFICATION_CHANNEL_ID", ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID);

        if (OperatingSystem.IsOSPlatformVersionAtLeast("android", 26))
        {
            NotificationManager notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);

            // Without policy access nothing is created, and the view model is left unchanged.
            if (notificationManager.IsNotificationPolicyAccessGranted)
            {
                SettingsViewModel settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                NotificationChannel channel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
                NotificationChannel channelCriticalMission = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID);
                if (channelCriticalMission == null)
                {
                    channelCriticalMission = new NotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID, Strings.CriticalMissions, NotificationImportance.Max);
                    channelCriticalMission.SetBypassDnd(true);
                    // The critical channel starts with the mission channel's current sound. After
                    // that, Android fixes its sound, so later changes to either channel do not
                    // affect the other.
                    channelCriticalMission.SetSound(channel.Sound, channel.AudioAttributes);
                    notificationManager.CreateNotificationChannel(channelCriticalMission);
                    // Reads the flag back from the channel object so the settings page reflects
                    // it.
                    settingsViewModel.NotificationForCriticalMissionCanBypassDND = channelCriticalMission.CanBypassDnd();
                    Ringtone ringtone = RingtoneManager.GetRingtone(this, channel.Sound);
                    settingsViewModel.NotificationSoundForCriticalMission = ringtone.GetTitle(this);
                }
                NotificationChannel channelPublicSurvey = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID);
                NotificationChannel channelCriticalSurvey = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID);
                if (channelCriticalSurvey == null)
                {
                    channelCriticalSurvey = new NotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID, Strings.CriticalSurveys, NotificationImportance.Max);
                    channelCriticalSurvey.SetBypassDnd(true);
                    // Same pattern as the critical mission channel, taking its sound from the
                    // normal survey channel.
                    channelCriticalSurvey.SetSound(channelPublicSurvey.Sound, channelPublicSurvey.AudioAttributes);
                    notificationManager.CreateNotificationChannel(channelCriticalSurvey);
                    settingsViewModel.NotificationForCriticalSurveyCanBypassDND = channelCriticalSurvey.CanBypassDnd();
                    Ringtone ringtone = RingtoneManager.GetRingtone(this, channelPublicSurvey.Sound);
                    settingsViewModel.NotificationSoundForCriticalSurvey = ringtone.GetTitle(this);
                }
            }
        }
    }


    /// <summary>
    /// Looks up the MIME type from the URL's file extension through Android's MimeTypeMap. For
    /// example, a URL ending in "report.pdf" gives "pdf", then "application/pdf". The result is
    /// null when no type is known for the extension.
    /// </summary>
    public static string GetMIMEType(string url)
    {
        string type = null;
        string extension = MimeTypeMap.GetFileExtensionFromUrl(url);
        if (extension != null)
        {
            type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
        }
        return type;
    }


}
