#if ANDROID
using Android.App;
using Android.Content;
using Android.Media;
#endif
using QualaRen.Services;
using QualaRen.ViewModels;
using System.Diagnostics;

namespace QualaRen.View;

public partial class SettingsPage : ContentPage
{
	private SettingsViewModel _settingsViewModel;

	public SettingsPage(SettingsViewModel settingsViewModel)
	{
		InitializeComponent();
		_settingsViewModel = settingsViewModel;
		// The pickers get their start values here, before BindingContext is set, and the view
		// model's unavailability period is then set up.
		dpUnavailableStart.Date = settingsViewModel.UnavailableTimeStartDate;
		tpUnavailableStart.Time = settingsViewModel.UnavailableTimeStartTime;
		dpUnavailableEnd.Date = settingsViewModel.UnavailableTimeEndDate;
		tpUnavailableEnd.Time = settingsViewModel.UnavailableTimeEndTime;
		BindingContext = settingsViewModel;
		// The tone check and channel reading run on every Appearing, so changes the user makes in
		// system settings show up when returning to this page.
		this.Appearing += SettingsPage_Appearing;
		settingsViewModel.InitializeUnavailableTime();
	}

	private async void SettingsPage_Appearing(object sender, EventArgs e)
	{
        // remove navigation to settingsPage
        // if it was conviniently set
        if (Preferences.ContainsKey("NavigateTo"))
        {
            // The key is removed only when it points to this page; a redirect to any other page is
            // kept.
            var value = Preferences.Get("NavigateTo", null);
            if (value == "SettingsPage")
            {
                Preferences.Remove("NavigateTo");
            }
        }

#if ANDROID
        // Android
        if (OperatingSystem.IsOSPlatformVersionAtLeast("android", 26))
        {
            // check if notification file has copied to external storage
            await CheckSoundFilesAreInstalled();

            // Missions Default Notification Sound
            var activity = Platform.CurrentActivity;
            var notificationManager = (NotificationManager)activity.GetSystemService(Context.NotificationService);
            // Each notification category has its own channel, and a channel's sound and Do Not
            // Disturb setting are read back from the system.
            var missionChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID);
            var surveyChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID);
            var criticalMissionChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID);
            var criticalSurveyChannel = notificationManager.GetNotificationChannel(ActDataModels.Models.NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID);

            // Missions sound
            var missionSoundUri = missionChannel.Sound;
            var missionRing = RingtoneManager.GetRingtone(activity, missionSoundUri);
            this._settingsViewModel.NotificationSoundForMission = missionRing.GetTitle(activity);

            // Critical Missions
            if (criticalMissionChannel is not null)
            {
                var criticalMissionSoundUri = criticalMissionChannel.Sound;
                var criticalMissionRing = RingtoneManager.GetRingtone(activity, criticalMissionSoundUri);
                this._settingsViewModel.NotificationSoundForCriticalMission = criticalMissionRing.GetTitle(activity);

                // Reports whether the user lets critical mission alerts sound through Do Not
                // Disturb.
                this._settingsViewModel.NotificationForCriticalMissionCanBypassDND = criticalMissionChannel.CanBypassDnd();
            }

            // Survey sound
            var surveySoundUri = surveyChannel.Sound;
            var surveyRing = RingtoneManager.GetRingtone(activity, surveySoundUri);
            this._settingsViewModel.NotificationSoundForSurvey = surveyRing.GetTitle(activity);

            // Critical Surveys
            if (criticalSurveyChannel is not null)
            {
                var criticalSurveySoundUri = criticalSurveyChannel.Sound;
                var criticalSurveyRing = RingtoneManager.GetRingtone(activity, criticalSurveySoundUri);
                this._settingsViewModel.NotificationSoundForCriticalSurvey = criticalSurveyRing.GetTitle(activity);

                this._settingsViewModel.NotificationForCriticalSurveyCanBypassDND = criticalSurveyChannel.CanBypassDnd();
            }
        }

#endif
    }

#if ANDROID
    internal async Task CheckSoundFilesAreInstalled(bool useOverWrite = false)
    {
        var directory = "";

        // From Android 11 the tone goes to the shared Notifications folder, which other apps and
        // the system tone picker can see; older versions use the app's own external files folder
        // under the same name.
        if (OperatingSystem.IsOSPlatformVersionAtLeast("android", 30))
        {
            directory = System.IO.Path.Combine(
                    Android.OS.Environment.ExternalStorageDirectory.Path,
                    Android.OS.Environment.DirectoryNotifications);
        }
        else
        {

            var activity = Platform.CurrentActivity;
            directory = activity.ApplicationContext.GetExternalFilesDir(Android.OS.Environment.DirectoryNotifications).Path;
        }

        var targetFile = System.IO.Path.Combine(directory, "Virve.wav");

        bool isReadOnly = "mounted_ro".Equals(Android.OS.Environment.ExternalStorageState);
        bool isReadable = "mounted".Equals(Android.OS.Environment.ExternalStorageState);

        // Both storage-state flags are always evaluated; the copy is skipped unless external
        // storage is mounted writable, so nothing is copied while storage is read-only or absent.
        if (!isReadable | isReadOnly)
        {
            return; // can't read file; abort
        }

        // solve permission issue first
        await CheckPermissions();

        // Copies when the tone is missing or when a caller forces it with useOverWrite; otherwise
        // an existing file is left alone.
        if (!System.IO.File.Exists(targetFile) | useOverWrite)
        {
            // copy source files to output directory
            await CopyFileToNotificationsDirectory(directory, "Virve.wav");
        }
    }


    public async Task CopyFileToNotificationsDirectory(string directory, string filename)
    {
        try
        {
            // Errors anywhere in opening, copying or scanning are caught at the end, so callers
            // never see a failure from this method.
            using (var inputStream = await FileSystem.Current.OpenAppPackageFileAsync(filename))
            {
                // does the directory exists
                if (!System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                }

                // For example, "Virve.wav" keeps its own name and gets the display name "Virve".
                var toFilename = filename;

                // Any packaged file whose name starts with "qualaren_", in any letter case, is
                // stored under the single name QualaRen.wav, so each variant replaces the same
                // target file.
                if (filename.ToLower().StartsWith("qualaren_"))
                {
                    toFilename = "QualaRen.wav";
                }

                var target = System.IO.Path.Combine(directory, toFilename);

                var outputStream = System.IO.File.OpenWrite(target);
                await inputStream.CopyToAsync(outputStream);
                outputStream.Flush();
                outputStream.Close();
                inputStream.Close();
                outputStream.Dispose();
                inputStream.Dispose();

                // Activity is required!
                var activity = Platform.CurrentActivity;

                // update systems media center
                var displayName = toFilename.Substring(0, toFilename.IndexOf('.'));

                // These columns describe the tone as a notification sound rather than music, so
                // media listings can offer it as a notification tone.
                ContentValues values = new ContentValues();

                // determine MIME TYPE

                var mimeType = MainActivity.GetMIMEType(toFilename);

                // add information

                values.Put("title", toFilename);
                values.Put("mime_type", mimeType);
                values.Put("is_notification", true);
                values.Put("is_music", false);
                values.Put("_display_name", displayName);

                // The media scan runs without a listener, so this method returns before the scan
                // finishes.
                MediaScannerConnection.ScanFile(
                    activity.ApplicationContext, // context
                new string[] { target },// path(s) to scan
                new string[] { mimeType }, // MIME type(s) of each path (can be null entries)
                null); // listener = null; not used         

            }
        }
        catch (Exception) { }
    }
#endif

    async Task CheckPermissions()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();

        if (status != PermissionStatus.Granted)
        {
            // The explanation is shown only when Android reports that a rationale should be given;
            // the request follows either way.
            if (Permissions.ShouldShowRationale<Permissions.StorageWrite>())
            {
                // Prompt the user with additional information as to why the permission is needed
                await Shell.Current.DisplayAlert(QualaRen.Resources.Languages.Strings.NeedsPermission,
                    "Soittoäänen tallentamiseksi tarvitaan lupa", "OK");
            }

            // obtain permission to write to storage
            status = await Permissions.RequestAsync<Permissions.StorageWrite>();
        }
    }
}
