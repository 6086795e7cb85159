/*
 * Backs the main page of a .NET MAUI app. It holds the signed-in user's missions, stations, latest
 * enrollment and availability as observable properties, and keeps them current from three sources.
 * A one-second UI timer checks connectivity and token expiry, replays a queued notification
 * action, re-registers the device token and starts a full RefreshData once the server poll
 * interval has passed. SignalR hub events patch Missions and station enrollments in place, and
 * relay commands send enrollments and navigate. Station, enrollment and schedule changes restart a
 * second timer that recomputes every station's enrollment counts on the UI dispatcher.
 * StartUITimer has to run before any of those handlers fire, because it is where both timers are
 * created.
 */
using QualaRen.Services;
using ActDataModels.Models;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using Microsoft.Identity.Client;
using MAUI.MSALClient;
using QualaRen.Models;
using Newtonsoft.Json;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using QualaRen.Converters;
using QualaRen.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System.Resources;
using System.Timers;
using QualaRen.Resources.Languages;
using Timer = System.Timers.Timer;


namespace QualaRen.ViewModels
{
    [QueryProperty(nameof(CrewMember), nameof(CrewMember))]

    public partial class MainPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared API client. When its IsConnected changes, the change is mirrored into
        /// IsApiDisconnected; the UI timer and RefreshData set IsConnected to false when the device
        /// has no internet access.
        /// </summary>
        internal APIService apiService;
        private IConnectivity connectivity;
        Microsoft.Maui.Devices.Sensors.IGeolocation geolocation;
        HubService _hubservice;
        private ResourceManager rmLang = ResourceManager.CreateFileBasedResourceManager("Strings", "Resources/Languages", null);
        /// <summary>
        /// Created and started by StartUITimer with a one-second interval. Its Elapsed handler runs
        /// all the periodic polling stages in TmrUITimer_Elapsed.
        /// </summary>
        private Timer tmrUITimer;
        /// <summary>
        /// Static, so every instance and the static HandleEnrollmentActionRequest share it. With an
        /// initial and maximum count of 1 it admits one holder at a time, so enrollment inserts and
        /// updates from SendEnrollment and from notification actions never overlap.
        /// </summary>
        internal static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Used as a one-shot debounce. Handlers call Start, or Stop then Start, to restart a
        /// one-second countdown, and the Elapsed handler stops the timer after one tick. Several
        /// changes that arrive within the same second therefore lead to a single recount of
        /// enrollment numbers.
        /// </summary>
        private Timer tmrEnrollmentNumberRefresh;
        private AppShellViewModel appShellViewModel;
        private SettingsViewModel settingsViewModel;
        /// <summary>
        /// Set while the device-token registration stage of the UI timer is running. The timer
        /// keeps firing every second while an earlier async handler is still awaiting the server,
        /// and this flag stops those later ticks from starting a second registration.
        /// </summary>
        bool isRegisteringProcessOn = false;
        /// <summary>
        /// Doubles as a re-entry guard: RefreshData returns at once while it is true, and the UI
        /// timer does not start a periodic refresh during it. RefreshEnrollmentNumbers sets it too.
        /// </summary>
        [ObservableProperty] private bool isRefreshing;
        [ObservableProperty] ObservableCollection<Mission> missions = new ObservableCollection<Mission>();
        /// <summary>
        /// Text form of the mission count for binding. It is rewritten wherever Missions changes,
        /// because adding to or removing from the collection does not raise a Missions property
        /// change.
        /// </summary>
        [ObservableProperty] string missionsCount = "0";
        [ObservableProperty] CrewMember crewMember;
        [ObservableProperty] Entity myEntity;
        [ObservableProperty] ObservableCollection<Station> myStations = new ObservableCollection<Station>();
        [ObservableProperty] EnrollmentDto myEnrollment;
        [ObservableProperty] UserInfo userData;
        [ObservableProperty] string enrollmentInfo1 = Strings.EnrollToStation;
        [ObservableProperty] string enrollmentInfo2 = Strings.YouHaveNotYetEnrolled;
        [ObservableProperty] string enrollmentInfo3 = "";
        /// <summary>
        /// Minutes added to the current UTC time to form the estimated arrival time. The
        /// constructor overwrites the default of 10 with the stored preference, and every later
        /// change is written back by the property-changed handler.
        /// </summary>
        [ObservableProperty] int arrivalTimeMinutes = 10;
        [ObservableProperty] bool isSignalRConnected;
        [ObservableProperty] bool isApiDisconnected;
        [ObservableProperty] bool isDeviceTokenNullOrEmpty;
        /// <summary>
        /// The NotifyPropertyChangedFor attribute makes the generated setter also raise
        /// IsAutoRouteEstimationDisabled, so bindings to the inverse property update together with
        /// this one.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAutoRouteEstimationDisabled))]
        bool isAutoRouteEstimationInUse;
        /// <summary>
        /// Set by the UI timer and by RefreshData from the settings' unavailability window. Through
        /// the attribute it also raises IsAvailable, and the property-changed handler turns it into
        /// enrollment texts.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAvailable))]
        bool isUnavailable;

        /// <summary>
        /// Starts at construction time, so the UI timer's first automatic RefreshData waits until a
        /// full poll interval has passed. RefreshData moves it forward only after missions have
        /// been fetched.
        /// </summary>
        DateTime dtDataLastUpdated = DateTime.Now;


        /// <summary>
        /// Comparer instances kept as fields and reused for every sort in
        /// CreateEnrollmentNumbersFromStation.
        /// </summary>
        NamesWithSkillsComparer namesWithSkillsComparer = new NamesWithSkillsComparer();
        CrewMemberOntheWayItemComparer crewMemberOntheWayItemComparer = new CrewMemberOntheWayItemComparer();


        public bool IsAutoRouteEstimationDisabled => !IsAutoRouteEstimationInUse;

        public bool IsAvailable => !IsUnavailable;

        /// <summary>
        /// Receives its services through dependency injection and subscribes to the view-model,
        /// hub, API, settings and localization events that drive all later updates. No timers are
        /// started here.
        /// </summary>
        public MainPageViewModel(
            APIService apiService,
            IConnectivity connectivity,
            Microsoft.Maui.Devices.Sensors.IGeolocation geolocation,
            HubService hubservice,
            AppShellViewModel appShellViewModel,
            SettingsViewModel settingsViewModel
            )
        {
            Title = "QualaRen";
            this.apiService = apiService;
            this.connectivity = connectivity;
            this.geolocation = geolocation;
            this._hubservice = hubservice;
            this.appShellViewModel = appShellViewModel;
            this.settingsViewModel = settingsViewModel;
            // Runs before this instance subscribes to its own PropertyChanged, so loading the
            // stored minutes does not immediately write the same value back to Preferences.
            ArrivalTimeMinutes = Preferences.Get("ArrivalTimeMinutes", 10);
            this.PropertyChanged += MainPageViewModel_PropertyChanged;
            this.PropertyChanging += MainPageViewModel_PropertyChanging;
            appShellViewModel.OnUserSigningOut += AppShellViewModel_OnUserSigningOut;
            // Hub callbacks arrive through these two events: updates carry typed objects, and
            // deletions carry an event name plus a string payload.
            hubservice.DataUpdateReceived += Hubservice_DataUpdateReceived;
            hubservice.DataDeleteReceived += Hubservice_DataDeleteReceived;
            apiService.PropertyChanged += ApiService_PropertyChanged;
            this.settingsViewModel.PropertyChanged += SettingsViewModel_PropertyChanged;
            // Seeds the local flag from the current setting; SettingsViewModel_PropertyChanged
            // keeps it in step after this.
            IsAutoRouteEstimationInUse = this.settingsViewModel.UseAutoRouteEstimation;
            LocalizationResourceManager.Instance.PropertyChanged += LocalizationResourceManager_PropertyChanged;
        }

        /// <summary>
        /// Safe to call more than once: each timer is created and wired only on the first call, so
        /// handlers are never attached twice. The UI timer is started on every call. The
        /// enrollment-number timer is only created here and is started later by whichever handler
        /// needs a recount.
        /// </summary>
        public void StartUITimer()
        {
            if (tmrUITimer == null)
            {
                tmrUITimer = new Timer();
                tmrUITimer.Interval = 1000;
                tmrUITimer.Elapsed += TmrUITimer_Elapsed;
            }
            tmrUITimer.Start();
            if (this.tmrEnrollmentNumberRefresh == null)
            {
                this.tmrEnrollmentNumberRefresh = new System.Timers.Timer();
                this.tmrEnrollmentNumberRefresh.Interval = 1000;
                this.tmrEnrollmentNumberRefresh.Elapsed += TmrEnrollmentNumberRefresh_Elapsed;
            }
        }

        private void ApiService_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsConnected matters here; any other API service property change is ignored.
            if (e.PropertyName == nameof(apiService.IsConnected))
            {
                this.IsApiDisconnected = !apiService.IsConnected;
            }
        }

        /// <summary>
        /// Dispatches hub delete notifications by event name (arg1, compared case-insensitively)
        /// and payload (arg2). The GroupMission check has to come before the broader "contains
        /// mission" check, because "groupmission deleted" also contains "mission" and would
        /// otherwise be handled as an integer mission ID. Any exception is logged rather than
        /// raised, since this is an async void event handler.
        /// </summary>
        private async void Hubservice_DataDeleteReceived(string arg1, string arg2)
        {
            try
            {
                if (arg1.ToLower().Equals("GroupMission deleted".ToLower()))
                {
                    // For this event the payload is a wrapper whose Content is itself JSON, so it
                    // is deserialized twice: first the wrapper, then the GroupMission inside it.
                    NameVersionContent nameVersionContent = JsonConvert.DeserializeObject<NameVersionContent>(arg2);
                    if (nameVersionContent != null && nameVersionContent.Name == nameof(GroupMission))
                    {
                        var deletedGroupMission = JsonConvert.DeserializeObject<GroupMission>(nameVersionContent.Content);
                        // The link is matched on both GroupId and MissionId. Only the one
                        // station's link is removed, and the other stations stay attached to the
                        // mission.
                        var missionToUpdate = this.Missions.Where(m => m.Id == deletedGroupMission.MissionId).FirstOrDefault();
                        var gmTodelete = missionToUpdate?.GroupMissions.Where(gm => gm.GroupId == deletedGroupMission.GroupId && gm.MissionId == deletedGroupMission.MissionId).FirstOrDefault();
                        if (gmTodelete != null)
                        {
                            missionToUpdate.GroupMissions.Remove(gmTodelete);
                            // A mission with no remaining links to any of my stations is dropped
                            // from the list completely.
                            if (missionToUpdate.GroupMissions.Count == 0)
                            {
                                this.Missions.Remove(missionToUpdate);
                            }
                            // Raising Missions makes the property-changed handler refresh
                            // MissionsCount and recompute the default station.
                            this.OnPropertyChanged(nameof(Missions));
                        }
                    }
                }
                else if (arg1.ToLower().Contains(nameof(Mission).ToLower()))
                {
                    // For any other mission event the payload is a plain integer ID. A payload
                    // that does not parse leaves the list unchanged.
                    int deletedID = 0;
                    if (int.TryParse(arg2, out deletedID))
                    {
                        var missionToremove = this.Missions.Where(m => m.Id == deletedID).FirstOrDefault();
                        this.Missions.Remove(missionToremove);
                        // Remove on the collection does not raise a Missions property change, so
                        // the count text is updated directly here.
                        this.MissionsCount = this.Missions.Count().ToString();
                    }
                }
                else if (arg1.ToLower().Equals("all enrollments deleted"))
                {
                    // Clearing MyEnrollment makes the property-changed handler reset the
                    // enrollment texts. The stations are then fetched again so their enrollment
                    // lists and counts no longer contain the deleted enrollments.
                    this.MyEnrollment = null;
                    Preferences.Set("MyEnrolmentId", 0);
                    this.MyStations = await GetMyStationsAsync(apiService.UserEndpoint.GetMyVeryOwnInfo().stationIds);
                }
                else if (arg1.ToLower().Equals("enrollment deleted"))
                {

                }
                else if (arg1.ToLower().Equals("unavailableschedule deleted"))
                {
                    int deletedID = 0;
                    // The payload is the schedule ID. A non-numeric payload is ignored.
                    if (int.TryParse(arg2, out deletedID))
                    {
                        RemoveUnavailableScheduleByID(deletedID);
                    }
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex);
            }
        }
        /// <summary>
        /// Removes the unavailable schedule with the given ID from whichever enrolled crew members
        /// carry it, then schedules a recount. For each station it stops at the first enrollment
        /// where the schedule is found. That enrollment is removed from the station only when its
        /// StatusConst is exactly "UNAVAILABLE"; enrollments with other statuses stay in place and
        /// lose only the schedule.
        /// </summary>
        internal void RemoveUnavailableScheduleByID(int deletedID)
        {

            foreach (var station in MyStations)
            {
                // Walks backwards so that RemoveAt(i) cannot shift enrollments that have not been
                // visited yet.
                for (int i = station.Enrollments.Count - 1; i >= 0; i--)
                {
                    var enrollment = station.Enrollments[i];
                    var unavailableSchedule = enrollment.CrewMember.UnavailableSchedules.Where(us => us.Id == deletedID).FirstOrDefault();
                    if (unavailableSchedule != null)
                    {
                        enrollment.CrewMember.UnavailableSchedules.Remove(unavailableSchedule);
                        if (enrollment.StatusConst.Equals("UNAVAILABLE"))
                        {
                            station.Enrollments.RemoveAt(i);
                        }
                        break;
                    }
                }
            }

            // Restart idiom for the debounce timer: Stop followed by Start resets a
            // System.Timers.Timer countdown, so the recount runs one second after the last change
            // rather than after the first.
            if (!this.tmrEnrollmentNumberRefresh.Enabled)
            {
                this.tmrEnrollmentNumberRefresh.Start();
            }
            else
            {
                this.tmrEnrollmentNumberRefresh.Stop();
                this.tmrEnrollmentNumberRefresh.Start();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread, so the recount is queued onto the UI dispatcher because it
        /// replaces the bound MyStations collection. Dispatch only queues the work, so the finally
        /// block runs straight away: it stops the timer, which makes each Start produce a single
        /// tick, and clears IsBusy before the queued recount completes.
        /// </summary>
        private async void TmrEnrollmentNumberRefresh_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                IsBusy = true;
                Shell.Current.Dispatcher.Dispatch(async () =>
                {
                    await RefreshEnrollmentNumbers();
                });
            }
            catch (Exception ex)
            {
                await App.LogException(ex);
            }
            finally
            {
                tmrEnrollmentNumberRefresh.Stop();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Applies a hub update object to local state. All the work is marshalled to the UI
        /// dispatcher because it changes bound collections, and the branch is chosen by the runtime
        /// type of obj: an enrollment, a mission or an unavailable-schedule DTO.
        /// </summary>
        private async void Hubservice_DataUpdateReceived(object obj)
        {
            try
            {

                Shell.Current.Dispatcher.Dispatch(async () =>
                {
                    if (obj is EnrollmentDto)
                    {
                        var enrollmentDto = (EnrollmentDto)obj;
                        // The status is upper-cased before comparison, so either deleted marker
                        // matches in any case. A deleted enrollment clears MyEnrollment, and the
                        // affected station is fetched fresh from the API instead of being edited
                        // locally.
                        if (enrollmentDto.Status != null && (enrollmentDto.Status.ToUpper().Equals("DELETED") || enrollmentDto.Status.ToUpper().Equals("POISTETTU")))
                        {
                            MyEnrollment = null;
                            for (int i = 0; i < MyStations.Count; i++)
                            {
                                if (MyStations[i].Id == enrollmentDto.GroupId)
                                {
                                    var station = await apiService.GroupEndpoint.GetStationLargeAppAsync(MyStations[i].Id);
                                    // Enrollment numbers are not part of the fetched station, so
                                    // they are computed before it replaces the old entry. The
                                    // indexer assignment raises a collection Replace change, so
                                    // bindings see the new station.
                                    station.EnrollmentNumbers = this.CreateEnrollmentNumbersFromStation(station);
                                    MyStations[i] = station;
                                    break;
                                }
                            }
                        }
                        else if (obj is Enrollment)
                        {
                            Enrollment enrollment = (Enrollment)obj;
                            int previousEnrollmentStationID;
                            await Console.Out.WriteLineAsync("Got Enrollment from signalR: " + enrollment.Status + ", group: " + enrollment.GroupId + ", crewmemberId: " + enrollment.CrewMemberId);
                            // When the enrollment moved to a different station than the one of the
                            // current MyEnrollment, it is first removed by Id from the previous
                            // station's list. This keeps the same enrollment from appearing at two
                            // stations.
                            if (this.MyEnrollment != null)
                            {
                                previousEnrollmentStationID = this.MyEnrollment.GroupId.Value;
                                if (previousEnrollmentStationID != enrollment.GroupId
                                    && this.MyStations.Where((s) => s.Id == previousEnrollmentStationID).Any())
                                {
                                    for (int i = 0; i < MyStations.Count; i++)
                                    {
                                        if (MyStations[i].Id == previousEnrollmentStationID)
                                        {
                                            MyStations[i].Enrollments.RemoveAll(e => e.Id == enrollment.Id);
                                            break;
                                        }
                                    }
                                }
                            }

                            // Only a crew-role user adopts an incoming enrollment as their own,
                            // and only when it belongs to their CrewMember. Other roles just see
                            // station lists updated.
                            if (App.user.Role.Name == UserInfo.crewRole.Key)
                            {
                                if (this.CrewMember != null)
                                {
                                    if (enrollmentDto.Status != null && enrollment.CrewMemberId == this.CrewMember.Id)
                                    {
                                        MyEnrollment = enrollmentDto;
                                    }
                                }
                            }

                            // Upserts the enrollment into its station: an entry with the same Id
                            // is replaced in place, otherwise the enrollment is appended. A
                            // recount is then scheduled through the debounce timer.
                            for (int i = 0; i < MyStations.Count; i++)
                            {
                                if (MyStations[i].Id == enrollment.GroupId)
                                {
                                    var isExist = false;
                                    for (int j = 0; j < MyStations[i].Enrollments.Count; j++)
                                    {
                                        if (MyStations[i].Enrollments[j].Id == enrollment.Id)
                                        {
                                            MyStations[i].Enrollments[j] = enrollment;
                                            isExist = true;
                                            break;
                                        }
                                    }
                                    if (!isExist)
                                    {
                                        MyStations[i].Enrollments.Add(enrollment);
                                    }

                                    if (!tmrEnrollmentNumberRefresh.Enabled)
                                    {
                                        tmrEnrollmentNumberRefresh.Start();
                                    }
                                    else
                                    {
                                        tmrEnrollmentNumberRefresh.Stop();
                                        tmrEnrollmentNumberRefresh.Start();
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    else if (obj is Mission)
                    {
                        // Prepares an incoming mission before storing it. Missing Group references
                        // are resolved from MyStations, links to stations outside MyStations are
                        // removed, every remaining link points back to this mission, and
                        // AlarmedUnits is rebuilt from my stations' entities.
                        Mission mission = (Mission)obj;
                        var existingMission = this.Missions.Where(m => m.Id == mission.Id).FirstOrDefault();

                        foreach (var gm in mission.GroupMissions)
                        {
                            if (gm.Group == null)
                            {
                                gm.Group = this.MyStations.Where((s) => s.Id == gm.GroupId).FirstOrDefault();
                            }
                        }
                        List<int> myStationIds = new List<int>();
                        myStationIds.AddRange(this.MyStations.Select(s => s.Id));
                        // Captured before pruning, using the same station filter that the loop
                        // below applies to the mission's own GroupMissions.
                        List<GroupMission> stationsGroupMissions = mission.GroupMissions.Where(gm => myStationIds.Contains(gm.GroupId)).ToList();
                        // Iterates backwards with ElementAt so that removing a link does not skip
                        // the element after it.
                        for (int i = mission.GroupMissions.Count - 1; i >= 0; i--)
                        {
                            if (!myStationIds.Contains(mission.GroupMissions.ElementAt(i).GroupId))
                            {
                                mission.GroupMissions.Remove(mission.GroupMissions.ElementAt(i));
                            }
                            else
                            {
                                mission.GroupMissions.ElementAt(i).Mission = mission;
                            }
                        }

                        // Collects the entities of every linked station and keeps those whose
                        // GroupId is one of my stations. For example, station A with units U1 and
                        // U2 and station B with U3, both linked, give AlarmedUnits "U1,U2,U3".
                        List<Entity> entList = new List<Entity>();
                        foreach (var gm in stationsGroupMissions)
                        {
                            entList.AddRange(gm.Group.Entities);
                        }

                        mission.AlarmedUnits = string.Join(",", entList.Where(e => e.GroupId.HasValue && myStationIds.Contains(e.GroupId.Value)).Select(x => x.Name));

                        mission.MissionEntities.Clear();
                        // An existing mission with the same Id is replaced at its current index,
                        // which keeps the list order stable. A new mission is appended at the end.
                        if (existingMission != null)
                        {
                            var index = this.Missions.IndexOf(existingMission);
                            existingMission = mission;
                            this.Missions[index] = mission;
                        }
                        else
                        {
                            this.Missions.Add(mission);
                        }
                        // The count is set directly, and Missions is raised so that the
                        // property-changed handler also recomputes the default station from the
                        // updated list.
                        this.MissionsCount = this.Missions.Count().ToString();
                        this.OnPropertyChanged(nameof(Missions));
                    }
                    else if (obj is UnavailableScheduleCrewMemberDto)
                    {
                        // Adds or updates an unavailable schedule on every station where the crew
                        // member has an enrollment. Within a station only the first matching
                        // enrollment's CrewMember is changed. A new entry copies the DTO's fields
                        // into fresh objects, while an existing one is updated field by field. A
                        // recount follows, because availability decides whether a crew member is
                        // listed as rejected.
                        UnavailableScheduleCrewMemberDto uusDto = (UnavailableScheduleCrewMemberDto)obj;

                        foreach (var station in MyStations)
                        {
                            CrewMember? itemCrewMember = station.Enrollments
                                        .Where(e => e.CrewMemberId == uusDto.CrewMemberID)
                                        .Select(e => e.CrewMember)
                                        .FirstOrDefault();
                            if (itemCrewMember != null)
                            {
                                var us = itemCrewMember.UnavailableSchedules.Where(uus => uus.Id == uusDto.Id).FirstOrDefault();
                                if (us == null)
                                {
                                    us = new UnavailableScheduleCrewMember()
                                    {
                                        Id = uusDto.Id,
                                        CrewMemberID = uusDto.CrewMemberID,
                                        ScheduleID = uusDto.ScheduleID,
                                        Schedule = new Schedule()
                                        {
                                            Id = uusDto.Schedule.Id,
                                            Name = uusDto.Schedule.Name,
                                            StartTimeUTC = uusDto.Schedule.StartTimeUTC,
                                            EndTimeUTC = uusDto.Schedule.EndTimeUTC
                                        }
                                    };
                                    itemCrewMember.UnavailableSchedules.Add(us);
                                }
                                else if (us != null)
                                {
                                    us.ScheduleID = uusDto.ScheduleID;
                                    us.Schedule.Id = uusDto.Schedule.Id;
                                    us.Schedule.Name = uusDto.Schedule.Name;
                                    us.Schedule.StartTimeUTC = uusDto.Schedule.StartTimeUTC;
                                    us.Schedule.EndTimeUTC = uusDto.Schedule.EndTimeUTC;
                                }
                            }
                        }

                        if (!tmrEnrollmentNumberRefresh.Enabled)
                        {
                            tmrEnrollmentNumberRefresh.Start();
                        }
                        else
                        {
                            tmrEnrollmentNumberRefresh.Stop();
                            tmrEnrollmentNumberRefresh.Start();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                await App.LogException(ex);
            }
        }

        /// <summary>
        /// On sign-out every user-specific property and the API service's cached entity are
        /// cleared. The hub group is left before the SignalR connection is closed.
        /// </summary>
        private async void AppShellViewModel_OnUserSigningOut(UserInfo obj)
        {
            this.MyEnrollment = null;
            this.CrewMember = null;
            this.MyEntity = null;
            apiService.EntityEndpoint.MyEntity = null;
            this.MyStations.Clear();
            this.UserData = null;
            await _hubservice.UnRegisterToGroup();
            await _hubservice.DisconnectToSignalR();
        }


        /// <summary>
        /// Runs every second in stages: guards, connectivity, token expiry, API ping, queued
        /// notification action, arrival check, periodic refresh, unavailability window and
        /// device-token registration. The ping and token stages can end the tick early, and the
        /// later stages run on their own, each with its own exception handling.
        /// </summary>
        private async void TmrUITimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // The tick is skipped while there is no signed-in user or role, no station collection
            // or no MSAL authentication result, and while another operation holds IsBusy.
            if (App.user == null
                || App.user.Role == null
                || this.MyStations == null
                || this.IsBusy
                || PublicClientSingleton.Instance.MSALClientHelper.AuthResult == null)
            {
                return;
            }

            // Marking the API disconnected updates IsApiDisconnected through
            // ApiService_PropertyChanged. The remaining stages are skipped until internet access
            // returns.
            if (connectivity.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
            {
                this.apiService.IsConnected = false;
                return;
            }

            // The expiry of the MSAL result is converted to local time and compared with the local
            // clock. Once it is reached, the token is refreshed silently under IsBusy so that
            // other ticks skip during the refresh.
            var expirationLocal = PublicClientSingleton.Instance.MSALClientHelper.AuthResult.ExpiresOn.DateTime.ToLocalTime();
            if (expirationLocal <= DateTime.Now)
            {
                this.IsBusy = true;
                try
                {
                    try
                    {
                        await RefreshAccessToken();
                    }
                    catch (Exception ex)
                    {
                        await App.LogException(ex);
                        // After a failed refresh the tick waits 15 seconds before returning.
                        // IsBusy is still true during the wait because the finally block runs only
                        // after it, so the ticks in between return at the guard.
                        await Task.Delay(15000);
                        return;
                    }
                }
                finally
                {
                    this.IsBusy = false;
                }
            }

            try
            {

                // A ping is attempted only while the API is marked disconnected. If it fails, the
                // timer is stopped for 15 seconds and then restarted, so a server that cannot be
                // reached is polled no more than every 15 seconds.
                if (!this.apiService.IsConnected)
                {
                    bool isPingSuccess = await this.apiService.Ping();
                    if (!isPingSuccess)
                    {
                        this.tmrUITimer.Stop();
                        await Task.Delay(15000);
                        this.IsBusy = false;
                        this.tmrUITimer.Start();
                        return;
                    }
                }

                // A notification action queued in Preferences is removed before it is handled, so
                // an exception during handling or a later tick cannot send it a second time.
                if (Preferences.ContainsKey("SendEnrollment"))
                {
                    var action = Preferences.Get("SendEnrollment", null);
                    //For cases when error with async
                    Preferences.Remove("SendEnrollment");
                    await HandleEnrollmentActionRequest(action, apiService);
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex, Strings.Problem, "Ilmoittautumisen lähetyksessä virhe");
            }
            finally
            {
                // Runs whatever the outcome. The requested-time preference is cleared on every
                // tick, and HandleEnrollmentActionRequest has already read it by this point, so a
                // request time never carries over to a later action.
                if (Preferences.ContainsKey("SendEnrollment"))
                {
                    Preferences.Remove("SendEnrollment");
                }
                Preferences.Remove("SendEnrollmentRequestedTime");
            }
            // When the estimated arrival time has passed, the text switches to at-station once and
            // a recount is scheduled. Comparing with the current text keeps this from being
            // repeated every second.
            if (this.MyEnrollment != null && this.MyEnrollment.EstimatedArriveTime != null)
            {
                if (DateTime.UtcNow > this.MyEnrollment.EstimatedArriveTime && this.EnrollmentInfo2 != Strings.AtStation)
                {
                    Shell.Current.Dispatcher.Dispatch(async () =>
                    {
                        this.EnrollmentInfo2 = Strings.AtStation;
                        if (!tmrEnrollmentNumberRefresh.Enabled)
                        {
                            tmrEnrollmentNumberRefresh.Start();
                        }
                        else
                        {
                            tmrEnrollmentNumberRefresh.Stop();
                            tmrEnrollmentNumberRefresh.Start();
                        }
                    });
                }
            }

            int refreshIntSec;

            // Poll interval in seconds from server config, default "60", also for a value that does
            // not parse.
            bool result = int.TryParse(this.apiService.ConfigEndpoint.GetConfigValueByName("MauiAppPollIntervalInSeconds", "60"), out refreshIntSec);
            if (!result) refreshIntSec = 60;
            // A full refresh is dispatched once the poll interval has passed. For example, with
            // the default 60 seconds and the last update 61 seconds ago, RefreshData is queued on
            // this tick.
            if (!this.IsRefreshing)
            {
                if (DateTime.Now.Subtract(this.dtDataLastUpdated).TotalSeconds > refreshIntSec)
                {
                    Shell.Current.Dispatcher.Dispatch(async () =>
                    {
                        await RefreshData();
                    });
                }
            }
            try
            {
                // The user is unavailable only strictly between the configured start and end
                // dates, and only while unavailability is in use. The property-changed handler
                // turns the result into texts.
                if (this.settingsViewModel.IsUnavailableInUse)
                {
                    this.IsUnavailable = DateTime.Now > this.settingsViewModel.UnavailableTimeStartDate
                        && DateTime.Now < this.settingsViewModel.UnavailableTimeEndDate;
                }
                else
                {
                    this.IsUnavailable = false;
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex);
            }
            try
            {
                // Device-token registration. With a stored "FcmReceived" time that parses, the
                // token is registered again once that time is more than 5 minutes old. Without
                // one, the token is registered only when "IsTokenNew" is true. A successful
                // registration stores the current UTC time in round-trip "u" format for the next
                // comparison.
                if (!this.isRegisteringProcessOn)
                {
                    this.isRegisteringProcessOn = true;
                    string deviceToken = Preferences.Get("DeviceToken", string.Empty);
                    this.IsDeviceTokenNullOrEmpty = string.IsNullOrEmpty(deviceToken);
                    DateTime dtFcmReceived;
                    if (DateTime.TryParse(Preferences.Get("FcmReceived", null), out dtFcmReceived))
                    {
                        // The parsed value is treated as UTC so that it can be compared with
                        // UtcNow.
                        dtFcmReceived = dtFcmReceived.ToKindUtc();
                        if (!string.IsNullOrEmpty(deviceToken) && dtFcmReceived.AddMinutes(5) < DateTime.UtcNow)
                        {
                            var resp = await this.apiService.NotificationRegisterEndpoint.UpdateRegistrationAsync(deviceToken);
                            if (resp == HttpStatusCode.OK)
                            {
                                Preferences.Set("FcmReceived", DateTime.UtcNow.ToString("u"));
                            }
                        }
                    }
                    else
                    {
                        // True only when "IsTokenNew" parses as true and a device token is stored.
                        // A missing or unparsable flag counts as false.
                        var isNew = bool.TryParse(Preferences.Get("IsTokenNew", null), out bool value) && !string.IsNullOrEmpty(deviceToken) && value ? true : false;
                        if (isNew)
                        {
                            int previousDefaultUnitID = -1;
                            previousDefaultUnitID = Preferences.Get("DefaultUnitID", previousDefaultUnitID);
                            // A unit-role user is registered only after a default unit ID other
                            // than -1 has been stored; users in other roles are registered
                            // straight away. A successful registration also clears the new-token
                            // flag, so this branch is not taken again.
                            if (App.user == null
                                || (App.user.Role.Name != UserInfo.unitRole.Key
                                || previousDefaultUnitID != -1)
                                )
                            {
                                if (App.user != null)
                                {
                                    var resp = await this.apiService.NotificationRegisterEndpoint.UpdateRegistrationAsync(deviceToken);
                                    if (resp == HttpStatusCode.OK)
                                    {
                                        Preferences.Set("FcmReceived", DateTime.UtcNow.ToString("u"));
                                        Preferences.Set("IsTokenNew", "false");
                                    }
                                }
                            }
                        }
                    }
                    isRegisteringProcessOn = false;
                }
            }
            catch (Exception ex)
            {
                // The flag is reset on the error path as well; otherwise a single exception would
                // block every later registration attempt.
                isRegisteringProcessOn = false;
                await App.LogException(ex);
            }
        }

        /// <summary>
        /// Sends an enrollment for a notification's accept or decline action. It is static so that
        /// it can run without an instance reference and resolves the main view model from the
        /// service helper. A request counts as fresh when its stored request time is less than 60
        /// seconds old; with no stored time it is treated as sent now. For example, a request made
        /// 45 seconds ago is handled, while one made 75 seconds ago is only logged. It returns true
        /// only when an enrollment was sent or saved.
        /// </summary>
        public static async Task<bool> HandleEnrollmentActionRequest(string action, APIService apiservice)
        {
            bool success = false;
            var sentTime = DateTime.Now;
            if (Preferences.ContainsKey("SendEnrollmentRequestedTime"))
            {
                sentTime = Preferences.Get("SendEnrollmentRequestedTime", DateTime.Now);
            }
            if (DateTime.Now.Subtract(sentTime).TotalSeconds < 60) //jos vanhempi kuin minuutti, ohitetaan ja poistetaan
            {
                // An Id of 0 marks the enrollment for insertion. It is replaced by the user's
                // latest server enrollment, chosen by ClientSendTime, so an existing enrollment is
                // updated instead.
                EnrollmentDto enroll = new EnrollmentDto();
                enroll.Id = 0;
                var viewmodel = ServiceHelper.GetService<MainPageViewModel>();
                viewmodel.IsBusy = true;
                try
                {
                    List<Enrollment> enrolls = await apiservice.EnrollmentEndpoint.GetMyEnrollments();
                    if (enrolls != null && enrolls.Any())
                    {
                        enroll = enrolls.OrderByDescending(e => e.ClientSendTime).FirstOrDefault();
                    }

                    switch (action)
                    {
                        case "ACCEPT_ACTION":
                            Console.WriteLine("NOTIFICATION ACCEPT_ACTION SELECTED!! HandleNotificationAction()");
                            await App.LogInfo("Sending enrollment from notification " + action, true);
                            var settingsViewModel = ServiceHelper.GetService<SettingsViewModel>();
                            // With auto route estimation on, the route minutes plus the stored
                            // extra minutes are assigned to ArrivalTimeMinutes. The
                            // property-changed handler writes that value to the
                            // "ArrivalTimeMinutes" preference synchronously, which is why the
                            // arrival time below reads the preference after this step.
                            if (settingsViewModel.UseAutoRouteEstimation)
                            {
                                var stationID = Preferences.Get("MyDefaultStationID", 0);
                                var myStation = viewmodel.MyStations.Where((s) => s.Id == stationID).FirstOrDefault();
                                if (myStation != null)
                                {
                                    ChangeArrivalTimeViewModel changeArrivalTimeViewModel = ServiceHelper.GetService<ChangeArrivalTimeViewModel>();
                                    changeArrivalTimeViewModel.MyStation = myStation;
                                    await changeArrivalTimeViewModel.GetRouteToStationFromApiCommand.ExecuteAsync(null);
                                    var additionalMinutes = Preferences.Get("AdditionalArriveMinutes", 0);
                                    viewmodel.ArrivalTimeMinutes = changeArrivalTimeViewModel.ArrivalTimeMinutes + additionalMinutes;
                                }
                            }
                            // For example, with 10 stored minutes the estimated arrival is 10
                            // minutes after the current UTC time.
                            enroll.EstimatedArriveTime = DateTime.UtcNow.AddMinutes(Preferences.Get("ArrivalTimeMinutes", 10));
                            enroll.ClientSendTime = DateTime.UtcNow;
                            enroll.Status = "Ilmoittauduin saapuvaksi";
                            enroll.StatusConst = "ONTHEWAY";
                            enroll.GroupId = Preferences.Get("MyDefaultStationID", 0);
                            break;
                        case "DECLINE_ACTION":
                            Console.WriteLine("NOTIFICATION DECLINE_ACTION SELECTED!! HandleNotificationAction()");
                            await App.LogInfo("Sending enrollment from notification " + action, true);
                            enroll.EstimatedArriveTime = null;
                            enroll.ClientSendTime = DateTime.UtcNow;
                            enroll.Status = "Kieltäydyn";
                            enroll.StatusConst = "REJECTED";
                            enroll.GroupId = Preferences.Get("MyDefaultStationID", 0);
                            break;
                        default:
                            Console.WriteLine("didn't hit either action.!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                            break;
                    }
                    if (action != null && enroll != null)
                    {
                        // A GroupId of 0 means no default station is stored. In that case the
                        // interactive SendEnrollment is used with the chosen status, and it picks
                        // the station and takes the semaphore itself.
                        if (enroll.GroupId == 0)
                        {
                            await viewmodel.SendEnrollment(enroll.Status);
                            await App.LogInfo("Sent enrollment from notification: " + enroll.Status, true);
                            success = true;
                        }
                        else
                        {
                            // Taken here, not by the caller, as SendEnrollment above takes it itself.
                            await semaphoreSlim.WaitAsync();
                            try
                            {
                                // A non-zero Id updates the latest existing enrollment. Otherwise
                                // a new one is inserted and the server's returned enrollment
                                // replaces the local object.
                                if (enroll.Id != 0)
                                {
                                    success = await apiservice.EnrollmentEndpoint.UpdateEnrollment(enroll);
                                }
                                else
                                {
                                    enroll = await apiservice.EnrollmentEndpoint.InsertEnrollment(enroll);
                                    success = true;
                                }
                                // Assigning MyEnrollment makes the property-changed handler
                                // refresh the enrollment texts and the stored enrollment ID.
                                viewmodel.MyEnrollment = enroll;
                            }
                            finally
                            {
                                semaphoreSlim.Release();
                            }
                        }
                    }
                }
                finally
                {
                    viewmodel.IsBusy = false;
                }
            }
            else
            {
                await App.LogInfo("Request to send enrollment " + action + " is too old. Request not handled", true);
            }
            return success;
        }


        private async void MainPageViewModel_PropertyChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
        {
        }
        /// <summary>
        /// Re-localizes the role names when the UI language changes. The role pairs keep the
        /// localized display name as Key and a fixed code as Value, while the user's role name
        /// holds the Key. The role is therefore mapped to its code under the old language, the
        /// pairs are rebuilt from the new strings, and the name is written back as the new Key. For
        /// example, a crew user's role name becomes the new language's crew text.
        /// </summary>
        private async void LocalizationResourceManager_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Role currentRole = null;
            if (this.UserData != null)
            {
                currentRole = this.UserData.Role;
            }
            string currentInLangRole = string.Empty;
            if (currentRole != null)
            {
                if (currentRole.Name == UserInfo.unitRole.Key)
                {
                    currentInLangRole = UserInfo.unitRole.Value;
                }
                else if (currentRole.Name == UserInfo.staffRole.Key)
                {
                    currentInLangRole = UserInfo.staffRole.Value;
                }
                else if (currentRole.Name == UserInfo.crewRole.Key)
                {
                    currentInLangRole = UserInfo.crewRole.Value;
                }
            }

            UserInfo.unitRole = new KeyValuePair<string, string>(Strings.RoleUnit, "UNIT");
            UserInfo.crewRole = new KeyValuePair<string, string>(Strings.RoleCrew, "CREW");
            UserInfo.staffRole = new KeyValuePair<string, string>(Strings.RoleStaff, "STAFF");

            if (currentInLangRole == UserInfo.unitRole.Value)
            {
                UserData.Role.Name = UserInfo.unitRole.Key;
                OnPropertyChanged(nameof(UserData));
            }
            else if (currentInLangRole == UserInfo.staffRole.Value)
            {
                UserData.Role.Name = UserInfo.staffRole.Key;
                OnPropertyChanged(nameof(UserData));
            }
            else if (currentInLangRole == UserInfo.crewRole.Value)
            {
                UserData.Role.Name = UserInfo.crewRole.Key;
                OnPropertyChanged(nameof(UserData));
            }

            // Raising MyEnrollment rebuilds the enrollment texts in the new language.
            OnPropertyChanged(nameof(MyEnrollment));
            // The language change is saved to the server only when the device has internet access.
            if (connectivity.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
            {
                return;
            }
            try
            {
                if (apiService.UserEndpoint.GetMyVeryOwnInfo() != null)
                {
                    // A missing profile is created and linked to the user's Id before the
                    // two-letter ISO code of the current culture is stored as the UI language and
                    // sent to the server.
                    if (apiService.UserEndpoint.GetMyVeryOwnInfo().user.Profile == null)
                    {
                        apiService.UserEndpoint.GetMyVeryOwnInfo().user.Profile = new UserProfile();
                    }
                    apiService.UserEndpoint.GetMyVeryOwnInfo().user.Profile.UserId = apiService.UserEndpoint.GetMyVeryOwnInfo().user.Id;
                    apiService.UserEndpoint.GetMyVeryOwnInfo().user.Profile.UILanguage = Strings.Culture.TwoLetterISOLanguageName;
                    await apiService.UserProfileEndpoint.UpdateUserProfileAsync(apiService.UserEndpoint.GetMyVeryOwnInfo().user.Profile);
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex);
            }
        }

        /// <summary>
        /// Mirrors the auto-route setting into the local flag. When the unavailability dates change
        /// while the user is currently unavailable, the texts show the new range.
        /// </summary>
        private void SettingsViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SettingsViewModel.UseAutoRouteEstimation))
            {
                this.IsAutoRouteEstimationInUse = this.settingsViewModel.UseAutoRouteEstimation;
            }
            if (e.PropertyName == nameof(SettingsViewModel.UnavailableTimeStartDate) || e.PropertyName == nameof(SettingsViewModel.UnavailableTimeEndDate))
            {
                if (this.IsUnavailable)
                {
                    this.EnrollmentInfo1 = Strings.Unavailable;
                    this.EnrollmentInfo3 = this.settingsViewModel.UnavailableTimeStartDate.ToString() + " - " + this.settingsViewModel.UnavailableTimeEndDate.ToString();
                }
            }
        }

        /// <summary>
        /// Central reaction to this view model's own property changes. It persists values to
        /// Preferences, builds the enrollment display texts and pushes stations and user data to
        /// the profile view model. Each branch runs synchronously inside the setter that raised the
        /// change.
        /// </summary>
        private void MainPageViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MyStations))
            {
                // The profile view model receives the same collection instance, so both pages show
                // the same station objects.
                var userProfileViewModel = ServiceHelper.GetService<UserProfileViewModel>();
                if (userProfileViewModel != null)
                {
                    userProfileViewModel.MyStations = MyStations;
                }
            }
            else if (e.PropertyName == nameof(ArrivalTimeMinutes))
            {
                Preferences.Set("ArrivalTimeMinutes", ArrivalTimeMinutes);
            }
            else if (e.PropertyName == nameof(IsUnavailable))
            {
                // When the user becomes available again, MyEnrollment is raised so that the texts
                // are rebuilt from the enrollment instead of the unavailability range.
                if (this.IsUnavailable)
                {
                    this.EnrollmentInfo1 = Strings.Unavailable;
                    this.EnrollmentInfo3 = this.settingsViewModel.UnavailableTimeStartDate.ToString() + " - " + this.settingsViewModel.UnavailableTimeEndDate.ToString();
                }
                else
                {
                    this.OnPropertyChanged(nameof(MyEnrollment));
                }
            }
            else if (e.PropertyName == nameof(MyEnrollment))
            {
                if (MyEnrollment != null)
                {
                    Preferences.Set("MyEnrolmentId", MyEnrollment.Id);

                    if (this.IsAvailable)
                    {
                        this.EnrollmentInfo1 = Strings.EnrollToStation;
                    }

                    if (MyEnrollment.EstimatedArriveTime != null && MyEnrollment.EstimatedArriveTime.Value.ToLocalTime() < DateTime.Now)
                    {
                        this.EnrollmentInfo2 = Strings.AtStation;
                    }
                    else if (MyEnrollment.Status == "Ilmoittauduin saapuvaksi")
                    {
                        this.EnrollmentInfo2 = Strings.IHaveEnrolled;
                    }
                    else if (MyEnrollment.Status == "Kieltäydyn")
                    {
                        this.EnrollmentInfo2 = Strings.EnrollingNo;
                    }
                    if (this.IsUnavailable)
                    {
                        this.EnrollmentInfo2 = Strings.EnrollingNo;
                        this.EnrollmentInfo3 = this.settingsViewModel.UnavailableTimeStartDate.ToString() + " - " + this.settingsViewModel.UnavailableTimeEndDate.ToString();
                    }
                    else if (MyEnrollment.ClientSendTime != null)
                    {
                        var station = MyStations.Where(s => s.Id == MyEnrollment.GroupId).FirstOrDefault();
                        string info = "";
                        if (station != null)
                        {
                            info = station.Name + "\n";
                        }
                        info = info + Strings.ArrivingAt + " " + MyEnrollment.EstimatedArriveTime?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + "\n" + Strings.Sent + " " + MyEnrollment.ClientSendTime?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
                        this.EnrollmentInfo3 = info;
                    }
                    else
                    {
                        this.EnrollmentInfo3 = string.Empty;
                    }
                }
                else
                {
                    // Without an enrollment the texts fall back to the not-yet-enrolled state and
                    // the stored enrollment ID is set to 0.
                    if (this.IsAvailable)
                    {
                        this.EnrollmentInfo1 = Strings.EnrollToStation;
                    }
                    else
                    {
                        this.EnrollmentInfo1 = Strings.Unavailable;
                    }
                    this.EnrollmentInfo2 = Strings.YouHaveNotYetEnrolled;
                    this.EnrollmentInfo3 = string.Empty;
                    Preferences.Set("MyEnrolmentId", 0);
                }
            }
            else if (e.PropertyName == nameof(CrewMember))
            {
                // CrewMember can arrive as a navigation query property. When it is set, the
                // current user becomes UserData and is serialized to JSON under the "user"
                // preference.
                if (CrewMember != null)
                {
                    UserData = App.user;

                    string u = JsonConvert.SerializeObject(App.user);
                    Preferences.Set("user", u);
                }
            }
            else if (e.PropertyName == nameof(MyEntity))
            {
                if (MyEntity != null)
                {
                    if (MyEntity.GroupId != null)
                    {
                        UserData = App.user;
                    }
                }
            }
            else if (e.PropertyName == nameof(Missions))
            {
                // Collects the distinct stations of all missions, compared by name. When exactly
                // one station has missions, it becomes the default station. For example, two
                // missions that are both at station A store A's Id, while missions at A and B
                // leave the default unchanged.
                this.MissionsCount = Missions.Count.ToString();
                List<Group> groups = new List<Group>();
                foreach (var m in Missions)
                {
                    foreach (var gm in m.GroupMissions)
                    {
                        if (gm != null)
                        {
                            if (groups.Select(g => g.Name).Contains(gm.Group.Name))
                            {
                                continue;
                            }
                            groups.Add(gm.Group);
                        }
                    }
                }
                if (groups.Count == 1)
                {
                    Preferences.Set("MyDefaultStationID", groups[0].Id);
                }
            }
            else if (e.PropertyName == nameof(UserData))
            {
                // Keeps the profile view model's user data in step with this one.
                var userpageviewmodel = ServiceHelper.GetService<UserProfileViewModel>();
                if (userpageviewmodel != null)
                {
                    userpageviewmodel.UserData = this.UserData;
                }
            }
        }

        /// <summary>
        /// Loads every station the API returns for this app and attaches freshly computed
        /// enrollment numbers to each. When no default station is stored yet, the first station
        /// loaded becomes the default, and later ones do not because the preference is then
        /// non-zero. On failure it returns the stations collected so far, which may be none,
        /// instead of throwing.
        /// </summary>
        private async Task<ObservableCollection<Station>> GetMyStationsAsync(List<int> ids)
        {
            ObservableCollection<Station> myStationsTmp = new();
            try
            {
                List<Station> stations = await this.apiService.GroupEndpoint.GetStationLargeAllAppAsync();
                foreach (var station in stations)
                {
                    station.EnrollmentNumbers = CreateEnrollmentNumbersFromStation(station);
                    myStationsTmp.Add(station);
                    if (Preferences.Get("MyDefaultStationID", 0) == 0)
                    {
                        Preferences.Set("MyDefaultStationID", station.Id);
                    }
                }

            }
            catch (TaskCanceledException tce)
            {
                // Catching TaskCanceledException before Exception gives cancellations and timeouts
                // their own log entry.
                await App.LogException(tce, "Error!", "Unable to get station data", null);
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error!", "Unable to get station data");
            }

            return myStationsTmp;
        }

        /// <summary>
        /// Joins the station SignalR group only when a station collection exists. A false result
        /// leaves IsSignalRConnected unchanged, while an exception marks it false so the next
        /// RefreshData tries again.
        /// </summary>
        private async Task RegisterToMyStationSignalRGroup()
        {
            try
            {
                if (this.MyStations != null)
                {
                    bool result = await this._hubservice.RegisterToGroup(true);
                    if (result)
                    {
                        this.IsSignalRConnected = true;
                    }
                }
            }
            catch (TaskCanceledException tce)
            {
                this.IsSignalRConnected = false;
                await App.LogException(tce, "Problem!", "Unable to register to station signalR group", null);
            }
            catch (Exception ex)
            {
                this.IsSignalRConnected = false;
                await App.LogException(ex, "Error!", "Unable to register to station signalR group");
            }
        }

        /// <summary>
        /// Leaves the station SignalR group and clears the connected flag, even when leaving fails.
        /// </summary>
        private async Task UnregisterToMyStationSignalRGroup()
        {
            try
            {
                if (this.MyStations != null)
                {
                    await this._hubservice.UnRegisterToGroup();
                    this.IsSignalRConnected = false;
                }
            }
            catch (Exception ex)
            {
                this.IsSignalRConnected = false;
                await App.LogException(ex, "Error!", "Unable to unregister to station signalR group");
            }
        }

        /// <summary>
        /// Clears the list first so the page shows no stale missions while fetching. Unit-role
        /// users get their unit's missions and all other roles the general list. Assigning Missions
        /// runs the property-changed handler for the count and the default station. After a failure
        /// the list stays empty.
        /// </summary>
        private async Task GetMissionsAsync()
        {
            try
            {
                this.Missions.Clear();
                ObservableCollection<Mission> updatedMissions;
                if (App.user.Role.Name == UserInfo.unitRole.Key)
                {
                    updatedMissions = await this.apiService.MissionEndpoint.GetUnitMissionsAsync();
                }
                else
                {
                    updatedMissions = await this.apiService.MissionEndpoint.GetMissionsAsync();
                }
                this.Missions = updatedMissions;
                this.MissionsCount = Missions.Count.ToString();
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error!", "Ongelma tehtävätietojen haussa");
            }
        }

        /// <summary>
        /// Recomputes the enrollment numbers of every station and assigns a new collection that
        /// holds the same Station objects. Assigning a new instance raises MyStations, so bindings
        /// and the profile view model see the new counts. IsRefreshing stays set during the
        /// recount, which holds off the periodic refresh.
        /// </summary>
        private async Task RefreshEnrollmentNumbers()
        {
            try
            {
                IsRefreshing = true;
                ObservableCollection<Station> myStationsTemp = new ObservableCollection<Station>();
                // The lock is taken on the current collection object, and the assignment after it
                // replaces that object.
                lock (this.MyStations)
                {
                    foreach (var station in this.MyStations)
                    {
                        station.EnrollmentNumbers = CreateEnrollmentNumbersFromStation(station);
                        myStationsTemp.Add(station);
                    }
                }
                MyStations = myStationsTemp;
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error!", "Ilmoittautuneiden haku ei onnistunut");
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Sorts every enrollment of a station into on-the-way, at-station or rejected lists and
        /// counts each list. A future arrival time means on the way and a past one means at the
        /// station; both names carry the crew member's skills in brackets when there are any.
        /// Comparisons with a null time are false, so enrollments without an arrival time fall
        /// through to the rejected branch. Unavailability is checked only after the time checks.
        /// </summary>
        private EnrollmentNumberDto CreateEnrollmentNumbersFromStation(Station station)
        {
            EnrollmentNumberDto enrollmentNumbers = new();
            var crewMemberIds = new List<int>();
            foreach (var enrollment in station.Enrollments)
            {
                CrewMember thisEnrolledCrewMember = enrollment.CrewMember;
                bool cmIsUnAvailable = this.IsCrewMemberUnavailable(thisEnrolledCrewMember);
                // For example, at 12:00 UTC an arrival time of 12:05 is on the way and 11:50 is at
                // the station. A time exactly equal to the current instant matches neither
                // comparison, so such an enrollment is listed only when the crew member is
                // unavailable.
                if (enrollment != null && enrollment.EstimatedArriveTime > DateTime.UtcNow)
                {
                    // The crew member's own Enrollments list is reduced to this single enrollment,
                    // so the on-the-way comparer and its display work from the current enrollment.
                    enrollment.CrewMember.Enrollments.Clear();
                    enrollment.CrewMember.Enrollments.Add(enrollment);
                    enrollmentNumbers.OnTheWayNames.Add(enrollment.CrewMember);
                    continue;
                }
                else if (enrollment != null && enrollment.EstimatedArriveTime < DateTime.UtcNow)
                {
                    string name = enrollment.CrewMember.Name;
                    string skills = CrewMemberToOnTheWayListItemStringConverter.GetUserSkillsString(enrollment.CrewMember);
                    if (skills.Length > 0)
                    {
                        enrollmentNumbers.AtStationNames.Add(name + " (" + skills + ")");
                    }
                    else
                    {
                        enrollmentNumbers.AtStationNames.Add(name);
                    }
                }
                else if (enrollment?.EstimatedArriveTime == null || cmIsUnAvailable)
                {
                    // Rejected names get the skills and, for unavailable crew members, an extra
                    // unavailable marker in brackets.
                    string name = enrollment.CrewMember.Name;
                    string skills = CrewMemberToOnTheWayListItemStringConverter.GetUserSkillsString(enrollment.CrewMember);
                    if (skills.Length > 0)
                    {
                        name = name + " (" + skills + ")";
                    }
                    if (thisEnrolledCrewMember != null && cmIsUnAvailable)
                    {
                        name = name + " (" + Strings.Unavailable + ")";
                    }
                    enrollmentNumbers.RejectedNames.Add(name);
                    crewMemberIds.Add(enrollment.CrewMember.Id);
                }
            }

            // The lists are sorted before counting, so the names are displayed in comparer order.
            enrollmentNumbers.AtStationNames.Sort(namesWithSkillsComparer);
            enrollmentNumbers.AtStation = enrollmentNumbers.AtStationNames.Count();

            enrollmentNumbers.OnTheWayNames.Sort(crewMemberOntheWayItemComparer);
            enrollmentNumbers.OnTheWay = enrollmentNumbers.OnTheWayNames.Count();

            enrollmentNumbers.RejectedNames.Sort(namesWithSkillsComparer);
            enrollmentNumbers.Rejected = enrollmentNumbers.RejectedNames.Count();

            return enrollmentNumbers;
        }
        /// <summary>
        /// A crew member counts as unavailable when any unavailable schedule reports IsAvailable as
        /// false. No schedules, or a null list, means available.
        /// </summary>
        private bool IsCrewMemberUnavailable(CrewMember cm)
        {
            if (cm.UnavailableSchedules != null)
            {
                return cm.UnavailableSchedules.Where(uus => !uus.IsAvailable).Any();
            }
            return false;
        }
        #region RelayCommands

        /// <summary>
        /// Sends or changes the user's enrollment with the given status text. It runs under the
        /// shared semaphore and syncs with the latest server enrollment, then picks the station
        /// (prompting when needed), sets the status constant and arrival time, and inserts or
        /// updates. Finally it moves the enrollment between the stations' local lists. An early
        /// return inside the try block still releases the semaphore and clears IsBusy, but skips
        /// the recount at the end.
        /// </summary>
        [RelayCommand]
        public async Task SendEnrollment(string enrollmentParam)
        {
            this.IsBusy = true;
            try
            {
                await semaphoreSlim.WaitAsync();
                // A direct send replaces any notification action that is still queued.
                if (Preferences.ContainsKey("SendEnrollment"))
                {
                    Preferences.Remove("SendEnrollment");
                }

                // The local enrollment takes the Id of the latest server enrollment, chosen by
                // ClientSendTime, so that the later update targets it. When the server has none,
                // MyEnrollment becomes null and a new enrollment is inserted.
                List<Enrollment> enrolls = await apiService.EnrollmentEndpoint.GetMyEnrollments();
                if (enrolls != null && enrolls.Any())
                {
                    Enrollment latestEnrollment = enrolls.OrderByDescending(e => e.ClientSendTime).FirstOrDefault();
                    if (MyEnrollment == null)
                    {
                        MyEnrollment = latestEnrollment;
                    }
                    else
                    {
                        MyEnrollment.Id = latestEnrollment.Id;
                    }
                }
                else
                {
                    MyEnrollment = null;
                }

                EnrollmentDto enroll = new EnrollmentDto();
                enroll.ClientSendTime = DateTime.UtcNow;
                enroll.Status = enrollmentParam;

                // The station is chosen from the stations that have missions. With several, the
                // user picks one; with one, it is used directly; with none, the user chooses among
                // all of their stations, and a single station is used without asking. Cancelling
                // the sheet aborts the send. Names are matched back to MyStations, and a missing
                // match shows an alert and aborts.
                List<string> activestations = new List<string>();
                foreach (var m in Missions)
                {
                    foreach (var gm in m.GroupMissions)
                    {
                        // Links loaded through GetMissions already carry their Group. A link
                        // without one is fetched from the API so that its name can be listed.
                        if (gm.Group == null)
                        {
                            //Should always be filled in GetMissions
                            gm.Group = await apiService.GroupEndpoint.GetStationAsync(gm.GroupId);
                        }
                        if (!activestations.Contains(gm.Group.Name))
                        {
                            activestations.Add(gm.Group.Name);
                        }
                    }
                }
                if (activestations.Count > 1)
                {
                    string selectedStationName = await Shell.Current.DisplayActionSheet(Strings.SelectStation, Strings.Cancel, null, activestations.ToArray());
                    if (selectedStationName == null || selectedStationName.Equals(Strings.Cancel))
                    {
                        return;
                    }
                    var myStation = MyStations.Where((s) => s.Name.Equals(selectedStationName)).FirstOrDefault();
                    if (myStation == null)
                    {
                        await Shell.Current.DisplayAlert(Strings.StationInfoIsMissing, Strings.YouHaveNoStationsContactSupport, "Ok");
                        return;
                    }
                    enroll.GroupId = myStation.Id;
                    // A station the user picked becomes the new default station.
                    Preferences.Set("MyDefaultStationID", myStation.Id);
                }
                else if (activestations.Count == 1)
                {
                    var myStation = MyStations.Where((s) => s.Name.Equals(activestations.First())).FirstOrDefault();
                    if (myStation == null)
                    {
                        await Shell.Current.DisplayAlert(Strings.StationInfoIsMissing, Strings.YouHaveNoStationsContactSupport, "Ok");
                        return;
                    }
                    enroll.GroupId = myStation.Id;
                }
                else
                {
                    string[] myStationNames = MyStations.Select((s) => s.Name).ToArray();
                    string selectedStationName = string.Empty;
                    if (myStationNames.Length > 1)
                    {
                        selectedStationName = await Shell.Current.DisplayActionSheet(Strings.SelectStation, Strings.Cancel, null, myStationNames.ToArray());
                        if (selectedStationName == null || selectedStationName.Equals(Strings.Cancel))
                        {
                            return;
                        }
                    }
                    else if (myStationNames.Length == 1)
                    {
                        selectedStationName = myStationNames[0];
                    }

                    var myStation = MyStations.Where((s) => s.Name.Equals(selectedStationName)).FirstOrDefault();
                    if (myStation != null)
                    {
                        enroll.GroupId = myStation.Id;
                        Preferences.Set("MyDefaultStationID", myStation.Id);
                    }
                    else
                    {
                        await Shell.Current.DisplayAlert(Strings.StationInfoIsMissing, Strings.YouHaveNoStationsContactSupport, "Ok");
                        return;
                    }
                }

                // An arriving enrollment gets the ONTHEWAY constant and an arrival time of now
                // plus ArrivalTimeMinutes. With auto route estimation, that figure is first
                // recomputed from the route to the default station plus the stored extra minutes.
                // A rejecting enrollment gets REJECTED and keeps a null arrival time.
                if (enrollmentParam == "Ilmoittauduin saapuvaksi")
                {
                    if (settingsViewModel.UseAutoRouteEstimation)
                    {
                        var myStation = MyStations.FirstOrDefault();
                        // The first station's Id is the fallback when no default station is
                        // stored.
                        var stationID = Preferences.Get("MyDefaultStationID", myStation.Id);
                        myStation = MyStations.Where((s) => s.Id == stationID).FirstOrDefault();

                        ChangeArrivalTimeViewModel changeArrivalTimeViewModel = ServiceHelper.GetService<ChangeArrivalTimeViewModel>();
                        changeArrivalTimeViewModel.MyStation = myStation;
                        await changeArrivalTimeViewModel.GetRouteToStationFromApiCommand.ExecuteAsync(null);

                        var additionalMinutes = Preferences.Get("AdditionalArriveMinutes", 0);
                        ArrivalTimeMinutes = changeArrivalTimeViewModel.ArrivalTimeMinutes + additionalMinutes;
                    }
                    enroll.StatusConst = "ONTHEWAY";
                    enroll.EstimatedArriveTime = DateTime.UtcNow.AddMinutes(ArrivalTimeMinutes);
                }
                else if (enrollmentParam == "Kieltäydyn")
                {
                    enroll.StatusConst = "REJECTED";
                }

                bool success = false;
                EnrollmentDto oldSavedEnrollment = null;
                // Without a current enrollment a new one is inserted, and its server Id is copied
                // onto the local DTO. A failed insert is logged and leaves success false.
                if (this.MyEnrollment == null)
                {
                    try
                    {
                        EnrollmentDto insertedEnrollment = await this.apiService.EnrollmentEndpoint.InsertEnrollment(enroll);
                        MyEnrollment = insertedEnrollment;
                        enroll.Id = insertedEnrollment.Id;
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        await App.LogException(ex, Strings.Problem, Strings.EnrollingToStationFailed);
                    }
                }
                else
                {
                    // For an update, a copy of the old values is taken once the server accepts the
                    // change, and then the new values are written into MyEnrollment in place. No
                    // property change is raised until the explicit notification below.
                    enroll.Id = this.MyEnrollment.Id;
                    success = await this.apiService.EnrollmentEndpoint.UpdateEnrollment(enroll);
                    if (!success)
                    {
                        await Shell.Current.DisplayAlert(Strings.Problem, Strings.EnrollingChangeFailed, "OK");
                    }
                    else
                    {
                        if (this.MyEnrollment == null)
                        {
                            await App.LogInfo("Should not happen. MyEnrollment == null", true);
                        }
                        oldSavedEnrollment = new EnrollmentDto()
                        {
                            Id = this.MyEnrollment.Id,
                            GroupId = this.MyEnrollment.GroupId,
                            Status = this.MyEnrollment.Status,
                            EstimatedArriveTime = this.MyEnrollment.EstimatedArriveTime,
                            ClientSendTime = this.MyEnrollment.ClientSendTime
                        };
                        this.MyEnrollment.EstimatedArriveTime = enroll.EstimatedArriveTime;
                        this.MyEnrollment.ClientSendTime = enroll.ClientSendTime;
                        this.MyEnrollment.Status = enroll.Status;
                        this.MyEnrollment.GroupId = enroll.GroupId;
                    }
                }
                // After a successful save, the previous enrollment is removed from its old
                // station, matched by Id or by the user's crew member ID. The new one is then
                // added to the chosen station, or an existing entry there is updated.
                if (success)
                {
                    //oldsaved stationista pois
                    if (oldSavedEnrollment != null)
                    {
                        foreach (var st in MyStations)
                        {
                            if (st.Id == oldSavedEnrollment.GroupId)
                            {
                                bool removeSuccess = false;
                                var sameEnrollments = st.Enrollments.Where(e => e.Id == oldSavedEnrollment.Id || e.CrewMemberId == CrewMember.Id).ToList();

                                // Removal stops at the first entry that cannot be removed. The
                                // station loop ends only after a station where every removal
                                // succeeded.
                                foreach (var se in sameEnrollments)
                                {
                                    removeSuccess = st.Enrollments.Remove(se);
                                    if (!removeSuccess)
                                    {
                                        break;
                                    }
                                }
                                if (removeSuccess)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    //Lisätään uusi station
                    foreach (var st in MyStations)
                    {
                        if (st.Id == enroll.GroupId)
                        {
                            // An entry with the same Id, or any entry of this crew member, counts
                            // as existing and is updated instead of being added again, so the
                            // station holds one entry per user.
                            var existingEnrollment = st.Enrollments.Where(e => e.Id == enroll.Id || e.CrewMemberId == CrewMember.Id).FirstOrDefault();
                            if (existingEnrollment == null)
                            {
                                st.Enrollments.Add(new Enrollment()
                                {
                                    Id = enroll.Id,
                                    ClientSendTime = enroll.ClientSendTime,
                                    GroupId = enroll.GroupId,
                                    Group = st,
                                    CrewMember = this.CrewMember,
                                    Status = enroll.Status,
                                    EstimatedArriveTime = enroll.EstimatedArriveTime
                                });
                                break;
                            }
                            else
                            {
                                var endtimetik = existingEnrollment.ClientSendTime.Value.Ticks;
                                var enrolltimetik = enroll.ClientSendTime.Value.Ticks;
                                existingEnrollment.Status = enroll.Status;
                                existingEnrollment.ClientSendTime = enroll.ClientSendTime;
                                existingEnrollment.CrewMember = this.CrewMember;
                                existingEnrollment.GroupId = enroll.GroupId;
                                existingEnrollment.Group = st;
                                break;
                            }
                        }
                    }

                    // The in-place changes above do not raise MyEnrollment, so it is raised here
                    // to rebuild the enrollment texts.
                    this.OnPropertyChanged(nameof(this.MyEnrollment));
                }

            }
            catch (Exception ex)
            {
                await App.LogException(ex, Strings.Problem, Strings.SendingEnrollmentFailed);
            }
            finally
            {
                IsBusy = false;
                semaphoreSlim.Release();
            }
            // Reached only when the try block ran to its end or threw; the recount is then
            // scheduled in both cases.
            if (!tmrEnrollmentNumberRefresh.Enabled)
            {
                tmrEnrollmentNumberRefresh.Start();
            }
            else
            {
                tmrEnrollmentNumberRefresh.Stop();
                tmrEnrollmentNumberRefresh.Start();
            }
        }

        /// <summary>
        /// Adopts the most recent server enrollment by ClientSendTime and stores its Id, or 0 when
        /// the list is empty. A null list leaves MyEnrollment and the preference unchanged.
        /// </summary>
        internal async Task GetMyEnrollment()
        {
            try
            {
                List<Enrollment> enrolls = await apiService.EnrollmentEndpoint.GetMyEnrollments();
                if (enrolls != null)
                {
                    MyEnrollment = enrolls.OrderByDescending(e => e.ClientSendTime).FirstOrDefault();
                    Preferences.Set("MyEnrolmentId", MyEnrollment?.Id ?? 0);
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex, Strings.Problem, Strings.GettingEnrollmentInfoFailed);
            }
        }

        /// <summary>
        /// Opens mission details only for a non-null mission and a user whose role name contains
        /// the unit role key. The mission is passed as the "Mission" navigation parameter.
        /// </summary>
        [RelayCommand]
        async Task GoToDetailsAsync(Mission mission)
        {
            if (mission == null || !App.user.Role.Name.Contains(UserInfo.unitRole.Key))
            {
                return;
            }
            await Shell.Current.GoToAsync("MissionDetailsPage", true,
                            new Dictionary<string, object>
                            {
                              {"Mission", mission }
                            });
        }

        /// <summary>
        /// Opens the arrival-time page for a station chosen in the same way as in SendEnrollment.
        /// At least one station must exist. A cancelled or unmatched choice among several active
        /// stations returns without an alert.
        /// </summary>
        [RelayCommand]
        async Task GoToChangeArrivalTime()
        {
            List<string> activestations = new List<string>();
            foreach (var m in Missions)
            {
                foreach (var gm in m.GroupMissions)
                {
                    if (!activestations.Contains(gm.Group.Name))
                    {
                        activestations.Add(gm.Group.Name);
                    }
                }
            }

            var firstStation = MyStations.FirstOrDefault();
            if (firstStation == null)
            {
                await Shell.Current.DisplayAlert(Strings.StationInfoIsMissing, Strings.YouHaveNoStationsContactSupport, "Ok");
                return;
            }

            Station? myStation;
            if (activestations.Count > 1)
            {
                string selectedStationName = await Shell.Current.DisplayActionSheet(Strings.SelectStation, Strings.Cancel, null, activestations.ToArray());
                myStation = MyStations.Where((s) => s.Name.Equals(selectedStationName)).FirstOrDefault();
                if (myStation == null)
                {
                    return;
                }
                Preferences.Set("MyDefaultStationID", myStation.Id);
            }
            else if (activestations.Count == 1)
            {
                myStation = MyStations.Where((s) => s.Name.Equals(activestations.First())).FirstOrDefault();
                if (myStation != null)
                {
                    Preferences.Set("MyDefaultStationID", myStation.Id);
                }
            }
            else
            {
                string[] myStationNames = MyStations.Select((s) => s.Name).ToArray();
                string selectedStationName = string.Empty;
                if (myStationNames.Length > 1)
                {
                    selectedStationName = await Shell.Current.DisplayActionSheet(Strings.SelectStation, Strings.Cancel, null, myStationNames.ToArray());
                    if(selectedStationName == null || selectedStationName.Equals(Strings.Cancel))
                    {
                        return;
                    }
                }
                else if (myStationNames.Length == 1)
                {
                    selectedStationName = myStationNames[0];
                }
                
                // When the user has exactly one station it is used without prompting.
                myStation = MyStations.Where((s) => s.Name.Equals(selectedStationName)).FirstOrDefault();
                Preferences.Set("MyDefaultStationID", myStation.Id);
            }

            // Reached when no station could be matched, mainly in the single-active-station case;
            // the user is then told that station data is missing.
            if (myStation == null)
            {
                await Shell.Current.DisplayAlert(Strings.StationInfoIsMissing, Strings.YouHaveNoStationsContactSupport, "Ok");
                return;
            }

            await Shell.Current.GoToAsync("ChangeArrivalTimePage", true,
               new Dictionary<string, object>
               {
                {"MyStation", myStation }
               });
        }

        /// <summary>
        /// Acquires a new token silently through the MSAL client, then copies the new expiry, in
        /// local time, onto the current user.
        /// </summary>
        [RelayCommand]
        public async Task RefreshAccessToken()
        {
            string authResult = await PublicClientSingleton.Instance.AcquireTokenSilentAsync();
            if (App.user != null)
            {
                App.user.AuthenticationExpiresLocal = PublicClientSingleton.Instance.MSALClientHelper.AuthResult.ExpiresOn.DateTime.ToLocalTime();
            }
        }

        /// <summary>
        /// Full data refresh, run from the UI timer or the page's refresh command and guarded
        /// against re-entry by IsRefreshing. With internet access and a configured API base
        /// address, it joins the SignalR group if not yet joined, requires at least one crew member
        /// ID, and loads stations and the user's enrollment only while no stations are loaded. It
        /// then reloads missions, so later refreshes fetch missions only.
        /// </summary>
        [RelayCommand]
        public async Task RefreshData()
        {
            if (this.IsRefreshing)
            {
                return;
            }
            this.IsRefreshing = true;
            try
            {
                if (connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
                {
                    if (!string.IsNullOrEmpty(App.APIBaseAddress))
                    {
                        if (!this.IsSignalRConnected)
                        {
                            await this.RegisterToMyStationSignalRGroup();
                        }
                        var myVeryOwnInfo = this.apiService.UserEndpoint.GetMyVeryOwnInfo();
                        // Without crew member data the user is alerted and the refresh ends before
                        // missions are loaded.
                        if (myVeryOwnInfo == null || myVeryOwnInfo.crewMemberId == null || !myVeryOwnInfo.crewMemberId.Any())
                        {
                            await Shell.Current.DisplayAlert(Strings.Problem, Strings.CrewInfoNotFoundContactSupport, "Ok");
                            return;
                        }
                        if ((this.MyStations == null || !this.MyStations.Any()))
                        {
                            // A mismatch between whether unavailability is in use and whether the
                            // user is currently unavailable means the schedule on the server is
                            // out of step, so it is updated first. If unavailability is in use and
                            // the user is still not unavailable after the update, the refresh ends
                            // without loading stations or missions.
                            bool isEnrollmentChanged = this.settingsViewModel.IsUnavailableInUse != this.settingsViewModel.IsUnavailable;
                            if (!isEnrollmentChanged)
                            {
                                this.MyStations = await this.GetMyStationsAsync(myVeryOwnInfo.stationIds);
                                await this.GetMyEnrollment();
                            }
                            else
                            {
                                if (this.settingsViewModel.IsUnavailableInUse)
                                {
                                    await this.settingsViewModel.UpdateUnavailableSchedule();
                                    var res = this.settingsViewModel.IsUnavailable;
                                    if (res)
                                    {
                                        this.MyStations = await this.GetMyStationsAsync(myVeryOwnInfo.stationIds);
                                        await this.GetMyEnrollment();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    await this.settingsViewModel.UpdateUnavailableSchedule();
                                    this.MyStations = await this.GetMyStationsAsync(myVeryOwnInfo.stationIds);
                                    await this.GetMyEnrollment();
                                }
                            }
                        }
                        await this.GetMissionsAsync();
                        // Updated only after missions load. Every early return leaves the old time
                        // in place, so the UI timer starts another refresh on its next tick.
                        this.dtDataLastUpdated = DateTime.Now;
                    }
                }
                else
                {
                    // Without internet access, only the API connection flag is cleared, and
                    // IsApiDisconnected follows from it.
                    this.apiService.IsConnected = false;
                }
            }
            catch (WebException ex)
            {
                await App.LogException(ex, "Error!", "APIn virhe:\n Tapahtui virhe haettaessa Tehtäviä ja Ilmoittautumisia");
            }
            catch (TaskCanceledException ex)
            {
                // A timeout or cancellation shows an informational alert instead of an error log.
                await Shell.Current.DisplayAlert("Info", Strings.ApiReturnsTooLittleDataMayHappenOnFirstFetch, "OK");
                Console.WriteLine(ex.ToString());
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error!", "Tehtävien ja ilmoittautumisten haku ei onnistunut.\n Drop-parametri oli " + ":\n" + ex.ToString(), "OK");
            }
            finally
            {
                this.IsRefreshing = false;
                // When the settings report the user as unavailable, IsUnavailable is recomputed
                // from the window dates after every refresh attempt, whatever the outcome.
                if (this.settingsViewModel.IsUnavailable)
                {
                    this.IsUnavailable = DateTime.Now > this.settingsViewModel.UnavailableTimeStartDate && DateTime.Now < this.settingsViewModel.UnavailableTimeEndDate;
                }
            }
        }
        #endregion

        /// <summary>
        /// Compares two ID lists as sets: Except ignores order and duplicates. For example, [1,2,3]
        /// and [3,2,1] are equal, so the method returns false, and [1,2] and [1,2,2] also return
        /// false. [1,2] and [1,3] return true, because 2 is only in the first list and 3 only in
        /// the second.
        /// </summary>
        private bool IsDiffInIdLists(List<int> list1, List<int> list2)
        {
            var onlyInFirst = list1.Except(list2).ToList();
            var onlyInSecond = list2.Except(list1).ToList();
            return onlyInFirst.Any() || onlyInSecond.Any();
        }
    }
}
