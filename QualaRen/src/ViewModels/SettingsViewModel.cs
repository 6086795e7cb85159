using CommunityToolkit.Maui.Extensions;
using QualaRen.Helpers;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using QualaRen.View;
using System.Globalization;
using System.Net.Http.Json;
using ActDataModels.Models;
using static Microsoft.Maui.ApplicationModel.Permissions;
#if ANDROID
using Android.Provider;
using Microsoft.Maui.ApplicationModel;
using Android.App;
using Android.Content;
#endif
using OperatingSystem = System.OperatingSystem;
using Microsoft.Maui.Storage;
#if ANDROID
using Android.OS;
#endif
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Media;

namespace QualaRen.ViewModels
{
    public partial class SettingsViewModel : BaseViewModel
    {
        public LocalizationResourceManager LocalizationResourceManager => LocalizationResourceManager.Instance;
        private IConnectivity connectivity;
        private APIService apiService;

        [ObservableProperty]
        private string selectedUserRole;

        [ObservableProperty]
        private string selectedLang;

        [ObservableProperty]
        private bool useAutoRouteEstimation;

        [ObservableProperty]
        private int additionalArriveMinutes;

        [ObservableProperty]
        private bool isUnavailableInUse;

        [ObservableProperty]
        private DateTime unavailableTimeStartDate;

        [ObservableProperty]
        private TimeSpan unavailableTimeStartTime;

        [ObservableProperty]
        private DateTime unavailableTimeEndDate;

        [ObservableProperty]
        private TimeSpan unavailableTimeEndTime;

        [ObservableProperty]
        private string notificationSoundForMission;

        [ObservableProperty]
        private string notificationSoundForCriticalMission;

        [ObservableProperty]
        private bool notificationForCriticalMissionCanBypassDND;

        [ObservableProperty]
        private bool notificationForCriticalSurveyCanBypassDND;

        [ObservableProperty]
        private string notificationSoundForSurvey;

        [ObservableProperty]
        private string notificationSoundForCriticalSurvey;

        private UnavailableScheduleCrewMemberDto UnavailableSchedule;
        /// <summary>
        /// The unavailability last saved to the server (IsUnavailableInUse is the setting).
        /// </summary>
        public bool IsUnavailable { get; private set; }

        public SettingsViewModel(IConnectivity connectivity, APIService apiService)
        {   
            this.connectivity = connectivity;
            this.apiService = apiService;
            PropertyChanged += SettingsViewModel_PropertyChanged;
            PropertyChanging += SettingsViewModel_PropertyChanging;
            LocalizationResourceManager.Instance.PropertyChanged += LocalizationResourceManager_PropertyChanged;
            // The saved culture falls back to the device language. Any code that is not in
            // SupportedLangs falls back to fi.
            var lang = Preferences.Get("Culture", CultureInfo.CurrentCulture.TwoLetterISOLanguageName).ToLower();
            if (Enum.TryParse(lang, out SupportedLangs culture))
            {
                selectedLang = culture.ToString();
            }
            else
            {
                selectedLang = SupportedLangs.fi.ToString();
            }
            useAutoRouteEstimation = Preferences.Get("UseAutoRouteEstimation", false);
            additionalArriveMinutes = Preferences.Get("AdditionalArriveMinutes", 0);

            InitializeUnavailableTime();
        }
        /// <summary>
        /// Logs the previous start value before it is replaced.
        /// </summary>
        private void SettingsViewModel_PropertyChanging(object sender, System.ComponentModel.PropertyChangingEventArgs e)
        {
            if (e.PropertyName == "UnavailableTimeStartDate")
            {
                Console.WriteLine("Property changing: " + e.PropertyName + ": " + UnavailableTimeStartDate.ToString());
            }
            else if (e.PropertyName == "UnavailableTimeStartTime")
            {
                Console.WriteLine("Property changing: " + e.PropertyName + ": " + UnavailableTimeStartTime.ToString());
            }
        }
        private void LocalizationResourceManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Detached while SelectedLang follows the culture that was just applied. Without this,
            // the change would call ChangeLang again and set the same culture a second time.
            PropertyChanged -= SettingsViewModel_PropertyChanged;
            SelectedLang = Strings.Culture.TwoLetterISOLanguageName.ToLower();
            PropertyChanged += SettingsViewModel_PropertyChanged;
        }
        private async void SettingsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedLang")
            {
                if (Enum.TryParse(SelectedLang, out SupportedLangs culture))
                {
                    await ChangeLang(culture);
                }
            }
            else if (e.PropertyName == "UseAutoRouteEstimation")
            {
                Preferences.Set("UseAutoRouteEstimation", UseAutoRouteEstimation);
#if ANDROID
                if (UseAutoRouteEstimation)
                    MainActivity.StartArriveEstimationService();
                else
                    MainActivity.StopArriveEstimationService();
#endif
            }
            else if (e.PropertyName == "AdditionalArriveMinutes")
            {
                Preferences.Set("AdditionalArriveMinutes", AdditionalArriveMinutes);
            }
            else if (e.PropertyName == "IsUnavailableInUse")
            {
                Preferences.Set("IsUnavailableInUse", IsUnavailableInUse);
                await UpdateUnavailableSchedule();
            }
            else if (e.PropertyName == "UnavailableTimeStartDate")
            {
                Preferences.Set("UnavailableTimeStartDate", UnavailableTimeStartDate.Ticks);
                await UpdateUnavailableSchedule();
            }
            else if (e.PropertyName == "UnavailableTimeEndDate")
            {
                Preferences.Set("UnavailableTimeEndDate", UnavailableTimeEndDate.Ticks);
                await UpdateUnavailableSchedule();
            }
            else if (e.PropertyName == "UnavailableTimeStartTime")
            {
                Preferences.Set("UnavailableTimeStartTime", UnavailableTimeStartTime.Ticks);
                await UpdateUnavailableSchedule();
            }
            else if (e.PropertyName == "UnavailableTimeEndTime")
            {
                Preferences.Set("UnavailableTimeEndTime", UnavailableTimeEndTime.Ticks);
                await UpdateUnavailableSchedule();
            }
            else if (e.PropertyName == "NotificationSoundForMission" || e.PropertyName == "NotificationSoundForSurvey")
            {
                // The server sends pushes with the sounds chosen for the channels.
                try
                {
                    await apiService.NotificationRegisterEndpoint.UpdateNotificationSoundsAsync(getSoundPathForName(NotificationSoundForMission), getSoundPathForName(NotificationSoundForSurvey));
                }
                catch (Exception ex)
                {
                    await App.LogException(ex, "Error", "", "OK");
                }
            }
        }
        /// <summary>
        /// The culture is taken from SelectedLang, not from newLang. On failure the error is logged
        /// and false is returned.
        /// </summary>
        public async Task<bool> ChangeLang(SupportedLangs newLang)
        {
            try
            {
                IsBusy = true;
                var culture = CultureInfo.GetCultureInfo(SelectedLang.ToString());
                LocalizationResourceManager.Instance.SetCulture(culture);
            }
            catch (Exception ex)
            {
                await App.LogException(ex, Strings.Error, $"Unable to ChangeLang: {ex.Message}", "OK");
                return false;
            }
            finally
            {
                IsBusy = false;
            }
            return true;
        }
        [RelayCommand]
        public void SetUnavailableStart(string param)
        {
            if (param.ToLower().Equals("now"))
            {
                UnavailableTimeStartDate = DateTime.Now;
                // The time is taken from the same DateTime.Now value as the date, so the two parts
                // cannot differ by a tick. Other param values do nothing.
                UnavailableTimeStartTime = new TimeSpan(UnavailableTimeStartDate.Hour, UnavailableTimeStartDate.Minute, UnavailableTimeStartDate.Second);
            }
        }
        [RelayCommand]
        public void SetUnavailableEnd(string days)
        {
            // The argument is added to the current end date, not to today. A value that is not an
            // integer makes int.Parse throw.
            UnavailableTimeEndDate = UnavailableTimeEndDate.AddDays(int.Parse(days));
        }

        [RelayCommand]
        public async Task InfoButtonPressed(string infoKey)
        {
            if (infoKey == "UseAutoRouteEstimationDescription")
            {
                await Shell.Current.DisplayAlert(Strings.UseAutoRouteEstimation, Strings.UseAutoRouteEstimationDescription, "OK");
            }
            else if (infoKey == "UnavailableSettingDescription")
            {
                await Shell.Current.DisplayAlert(Strings.Unavailable, Strings.UnavailableSettingDescription, "OK");
            }
#if ANDROID
            else if (infoKey == "NotificationForCriticalMissionCanBypassDND" || infoKey == "NotificationForCriticalSurveyCanBypassDND")
            {
                Activity instance = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                NotificationManager notificationManager = (NotificationManager)instance.GetSystemService(Context.NotificationService);
                LoginViewModel loginVM = ServiceHelper.GetService<LoginViewModel>();
                // If do-not-disturb bypass access is not granted, the channel settings are not
                // opened.
                var hasDNDPermission = await loginVM.CheckDoNotDisturbBypass();
                if (!hasDNDPermission)
                {
                    return;
                }
                var CHANNEL_ID = NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID;
                if (infoKey == "NotificationForCriticalSurveyCanBypassDND")
                {
                    CHANNEL_ID = NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID;
                }
                var correctPermission = false;
                // Notification channels and per-channel settings exist only from API 26. Older
                // versions only get the explanation alert.
                if (OperatingSystem.IsAndroidVersionAtLeast(26))
                {
                    correctPermission = await Shell.Current.DisplayAlert(Strings.Problem, Strings.PermissionTextForBypassDoNotDisturb, Strings.Settings, Strings.Cancel);
                    if (correctPermission)
                    {
                        Intent settingsIntent = new Intent(Android.Provider.Settings.ActionChannelNotificationSettings);
                        settingsIntent.PutExtra(Android.Provider.Settings.ExtraAppPackage, AppInfo.PackageName);
                        settingsIntent.PutExtra(Android.Provider.Settings.ExtraChannelId, CHANNEL_ID);
                        // The request code is the channel id parsed as an int, so channel ids must
                        // be numeric strings. Otherwise int.Parse throws here.
                        instance.StartActivityForResult(settingsIntent, int.Parse(CHANNEL_ID));
                    }
                }
                else
                {
                    await Shell.Current.DisplayAlert(Strings.Problem, Strings.PermissionTextForBypassDoNotDisturb, "OK");
                }
            }
#endif
        }
        /// <summary>
        /// Syncs the unavailability period with the server. It does nothing offline or when the API
        /// is not connected, although the values are already saved in Preferences by the caller.
        /// Any exception is logged and not rethrown. Calls run one at a time, so overlapping changes
        /// do not each create a new schedule.
        /// </summary>
        public async Task UpdateUnavailableSchedule()
        {
            await unavailableScheduleSync.WaitAsync();
            try
            {
                if (connectivity.NetworkAccess == NetworkAccess.Internet && apiService.IsConnected)
                {

                    var allUnavailableSchedules = await apiService.UserUnavailableScheduleEndpoint.GetUnavailableScheduleAsync();
                    // Only the first server schedule is used. If the server returns none, the
                    // schedule held in memory from an earlier call is kept.
                    if (allUnavailableSchedules.Any())
                    {
                        UnavailableSchedule = allUnavailableSchedules.First();
                    }
                    if (UnavailableSchedule == null)
                    {
                        // Local picker values are converted to UTC. For example, a start time of
                        // 08:30:00 on a device at UTC+2 becomes 06:30:00 UTC.
                        var unavailableSchedule = new Schedule()
                        {
                            Name = Strings.Unavailable,
                            StartTimeUTC = new DateTime(UnavailableTimeStartDate.Year, UnavailableTimeStartDate.Month, UnavailableTimeStartDate.Day,
                            UnavailableTimeStartTime.Hours, UnavailableTimeStartTime.Minutes, UnavailableTimeStartTime.Seconds).ToUniversalTime(),
                            EndTimeUTC = new DateTime(UnavailableTimeEndDate.Year, UnavailableTimeEndDate.Month, UnavailableTimeEndDate.Day,
                            UnavailableTimeEndTime.Hours, UnavailableTimeEndTime.Minutes, UnavailableTimeEndTime.Seconds).ToUniversalTime()
                        };
                        UnavailableSchedule = new UnavailableScheduleCrewMemberDto()
                        {
                            CrewMemberID = apiService.UserEndpoint.GetMyVeryOwnInfo().crewMemberId.First(),
                            Schedule = unavailableSchedule
                        };
                    }
                    else
                    {
                        UnavailableSchedule.Schedule.Name = Strings.Unavailable;
                        PropertyChanged -= SettingsViewModel_PropertyChanged;
                        UnavailableTimeStartDate = new DateTime(UnavailableTimeStartDate.Year, UnavailableTimeStartDate.Month, UnavailableTimeStartDate.Day, 
                            UnavailableTimeStartTime.Hours, UnavailableTimeStartTime.Minutes, UnavailableTimeStartTime.Seconds);
                        UnavailableTimeEndDate = new DateTime(UnavailableTimeEndDate.Year, UnavailableTimeEndDate.Month, UnavailableTimeEndDate.Day,
                            UnavailableTimeEndTime.Hours, UnavailableTimeEndTime.Minutes, UnavailableTimeEndTime.Seconds);
                        // Reattach only after both dates are set, so exactly one subscription
                        // remains.
                        PropertyChanged += SettingsViewModel_PropertyChanged;
                        UnavailableSchedule.Schedule.StartTimeUTC = new DateTime(UnavailableTimeStartDate.Year, UnavailableTimeStartDate.Month, UnavailableTimeStartDate.Day,
                            UnavailableTimeStartTime.Hours, UnavailableTimeStartTime.Minutes, UnavailableTimeStartTime.Seconds).ToUniversalTime();
                        UnavailableSchedule.Schedule.EndTimeUTC = new DateTime(UnavailableTimeEndDate.Year, UnavailableTimeEndDate.Month, UnavailableTimeEndDate.Day,
                            UnavailableTimeEndTime.Hours, UnavailableTimeEndTime.Minutes, UnavailableTimeEndTime.Seconds).ToUniversalTime();
                    }
                    // While the feature is on, the schedule is upserted. The returned ids are
                    // copied back so that later edits target the same server records.
                    if (IsUnavailableInUse)
                    {
                        var newUnavailableSchedule = await apiService.UserUnavailableScheduleEndpoint.UpdateUnavailableScheduleAsync(this.UnavailableSchedule);
                        this.UnavailableSchedule.Id = newUnavailableSchedule.Id;
                        this.UnavailableSchedule.ScheduleID = newUnavailableSchedule.ScheduleID;
                        this.UnavailableSchedule.Schedule.Id = newUnavailableSchedule.Schedule.Id;
                    }
                    else if (this.UnavailableSchedule.Id != 0)
                    {
                        try
                        {
                            await this.apiService.UserUnavailableScheduleEndpoint.DeleteUnavailableScheduleAsync(this.UnavailableSchedule.Id);
                            var mainPageViewModel = ServiceHelper.GetService<MainPageViewModel>();
                            // An enrollment in the UNAVAILABLE status belongs to the schedule
                            // being deleted, so it is cleared along with it.
                            if (mainPageViewModel.MyEnrollment?.StatusConst == "UNAVAILABLE")
                            {
                                mainPageViewModel.MyEnrollment = null;
                            }
                            mainPageViewModel.RemoveUnavailableScheduleByID(this.UnavailableSchedule.Id);
                        }
                        finally
                        {
                            // The ids are reset even if the delete throws. The next enable then
                            // creates a new record instead of updating the old id.
                            this.UnavailableSchedule.Id = 0;
                            this.UnavailableSchedule.ScheduleID = 0;
                            this.UnavailableSchedule.Schedule.Id = 0;
                        }
                    }
                    IsUnavailable = IsUnavailableInUse;
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error", "", "OK");
            }
            finally
            {
                unavailableScheduleSync.Release();
            }
        }
        private readonly SemaphoreSlim unavailableScheduleSync = new(1, 1);
        public void InitializeUnavailableTime()
        {   
            // Restoring saved values must not write them back to Preferences or sync with the
            // server, so the handler stays detached until every property is loaded.
            PropertyChanged -= SettingsViewModel_PropertyChanged;
            IsUnavailableInUse = Preferences.Get("IsUnavailableInUse", false);
            DateTime startDate;
            TimeSpan startTime;
            DateTime endDate;
            TimeSpan endTime;
            try
            {
                // new DateTime throws ArgumentOutOfRangeException for stored ticks outside the
                // DateTime range. In that case the current time is used. The TimeSpan reads below
                // need no guard, because TimeSpan accepts any long.
                startDate = new DateTime(Preferences.Get("UnavailableTimeStartDate", DateTime.Now.Ticks));
            }
            catch (Exception)
            {
                startDate = DateTime.Now;
            }
            UnavailableTimeStartDate = startDate;
            startTime = new TimeSpan(Preferences.Get("UnavailableTimeStartTime", DateTime.Now.TimeOfDay.Ticks));
            UnavailableTimeStartTime = startTime;
            try
            {
                // The default end is seven days after now.
                endDate = new DateTime(Preferences.Get("UnavailableTimeEndDate", DateTime.Now.AddDays(7).Ticks));
            }
            catch (Exception)
            {
                endDate = DateTime.Now.AddDays(7);
            }
            UnavailableTimeEndDate = endDate;
            endTime = new TimeSpan(Preferences.Get("UnavailableTimeEndTime", DateTime.Now.TimeOfDay.Ticks));
            UnavailableTimeEndTime = endTime;
            // From here on, each user edit is persisted and synced by
            // SettingsViewModel_PropertyChanged.
            PropertyChanged += SettingsViewModel_PropertyChanged;
        }

        [RelayCommand]
        public async Task SetNotificationSound(string channelname)
        {
            try
            {
                var settingsPage = ServiceHelper.GetService<SettingsPage>();
                List<string> NotificationSounds = new List<string>() { Strings.Default, "Virve", "QualaRen" };
                VerticalStackLayout objNsLayout = null;
                // Defaults to the missions channel when channelname matches none of the names
                // below. In that case objNsLayout stays null and no highlight runs.
                var CHANNEL_ID = NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID;
                var viewName = "";
                if (channelname == NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_NAME)
                {
                    objNsLayout = settingsPage.FindByName<VerticalStackLayout>("nsMission");
                    CHANNEL_ID = NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID;
                    viewName = Strings.Missions;
                }
                else if (channelname == NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_NAME)
                {
                    objNsLayout = settingsPage.FindByName<VerticalStackLayout>("nsSurvey");
                    CHANNEL_ID = NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID;
                    viewName = Strings.Surveys;
                }
                else if (channelname == NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_NAME)
                {
                    objNsLayout = settingsPage.FindByName<VerticalStackLayout>("nsCriticalMission");
                    CHANNEL_ID = NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID;
                    viewName = NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_NAME;
                }
                else if (channelname == NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_NAME)
                {
                    objNsLayout = settingsPage.FindByName<VerticalStackLayout>("nsCriticalSurvey");
                    CHANNEL_ID = NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID;
                    viewName = NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_NAME;
                }
                if (settingsPage != null)
                {
                    Microsoft.Maui.Controls.Border mainBorder = settingsPage.FindByName<Microsoft.Maui.Controls.Border>("mainBorder");
                    if (objNsLayout != null && mainBorder != null)
                    {
                        Color startBgColor = mainBorder.BackgroundColor;
                        // Briefly flashes the tapped row gray and back to the border's color as
                        // feedback. It is then set to transparent so the row shows the parent
                        // background again.
                        await objNsLayout.BackgroundColorTo(Microsoft.Maui.Graphics.Colors.LightGray);
                        await objNsLayout.BackgroundColorTo(startBgColor);
                        objNsLayout.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    }
                }
#if ANDROID
                if (OperatingSystem.IsAndroidVersionAtLeast(26))
                {
                    Activity instance = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
                    NotificationManager notificationManager = (NotificationManager)instance.GetSystemService(Context.NotificationService);
                    // The settings screen is opened only for a channel that has already been
                    // created. Otherwise nothing opens.
                    var notificationChannel = notificationManager.GetNotificationChannel(CHANNEL_ID);
                    if (notificationChannel != null)
                    {
                        Intent settingsIntent = new Intent(Android.Provider.Settings.ActionChannelNotificationSettings);
                        settingsIntent.PutExtra(Android.Provider.Settings.ExtraAppPackage, AppInfo.PackageName);
                        settingsIntent.PutExtra(Android.Provider.Settings.ExtraChannelId, CHANNEL_ID);
                        // As above, CHANNEL_ID must parse as an int to serve as the request code.
                        instance.StartActivityForResult(settingsIntent, int.Parse(CHANNEL_ID));
                    }
                }
                else
                {
                    // Before API 26 there are no channels, so the general app settings screen is
                    // shown instead.
                    AppInfo.Current.ShowSettingsUI();
                }
#endif
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error", "", "OK");
            }
        }

        /// <summary>
        /// Maps a display sound name to a bundled file path. A null or unrecognised name, including
        /// the localized default entry, gives "default".
        /// </summary>
        public string getSoundPathForName(string soundname)
        {
            var result = "default";
            if (soundname == null)
            {
                return result;
            }
            if (soundname.Equals("Virve"))
            {
                result = "Sounds/virve.wav";
            }
            else if (soundname.Equals("QualaRen"))
            {
                result = "Sounds/QualaRen.wav";
            }
            return result;
        }

        /// <summary>
        /// The member names are the two-letter codes passed to CultureInfo.GetCultureInfo, so they
        /// must stay valid culture names.
        /// </summary>
        public enum SupportedLangs
        {
            fi = 0,
            sv = 1,
            en = 2,
        }
    }
}
