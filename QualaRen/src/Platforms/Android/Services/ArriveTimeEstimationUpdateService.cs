/*
 * Runs an Android foreground service that repeatedly estimates the travel time from the device's
 * location to the user's default station, and stores a send request in Preferences when an
 * enrollment's estimated arrival differs from that estimate. OnStartCommand dispatches on the
 * intent action. A start, or any other action, builds the notification, calls StartForeground,
 * asks for location and battery permissions, then starts a worker thread running
 * ArriveTimeEstimationSender. A stop cancels the shared CancellationTokenSource and removes the
 * service. Each worker pass checks sign-in, token expiry, permission and connectivity, then posts
 * a job to the main thread that reads the location, fetches a route summary and addresses, and
 * updates the shared notification builder.
 */
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Android.OS;
using Android.Views;
using Android;
using AndroidX.Core.Content;
using Microsoft.Maui.Controls;
using MAUI.MSALClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Application = Android.App.Application;
using QualaRen.Models;
using QualaRen.Helpers;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using System.Threading;
using QualaRen.Services;


namespace QualaRen.Platforms.Android.Services
{
    /// <summary>
    /// The location foreground type lets this service keep using location while it runs in the
    /// foreground state entered through StartForeground.
    /// </summary>
    [Service(ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeLocation)]
    public class ArriveTimeEstimationUpdateService : global::Android.App.Service
    {



        /// <summary>
        /// Holds the most recently created worker thread; a new one replaces it each time a start
        /// finds no live cancellation source.
        /// </summary>
        Thread ThreadArriveTimeEstimation;
        /// <summary>
        /// The same id is given to the channel and to the builder, so on API 26 and later the
        /// notification is posted on the channel created here.
        /// </summary>
        String ArriveTimeEstimation_NOTIFICATION_CHANNEL_ID = "2000";
        /// <summary>
        /// Every StartForeground call in this class uses this id, so each rebuilt notification
        /// replaces the previous one instead of adding another.
        /// </summary>
        int ArriveTimeEstimation_NOTIFICATION_ID = 2;
        String ArriveTimeEstimation_NOTIFICATION_CHANNEL_NAME = "Saapumisajan arviointi";
        /// <summary>
        /// Kept as a field so the worker loop and its main-thread jobs can change text and flags
        /// and rebuild it; it is created in startForegroundService before any worker starts.
        /// </summary>
        private AndroidX.Core.App.NotificationCompat.Builder notification;
        // Cancelled by the stop action or when the worker loop ends; a start makes a new worker
        // only then, so one loop runs at a time.
        CancellationTokenSource ArriveTimeEstimationStop;
        /// <summary>
        /// Declared async void and called without await from OnStartCommand, so it returns to the
        /// caller at the first await, the permission check.
        /// </summary>
        private async void startForegroundService()
        {
            global::Android.App.NotificationManager notificationManager = null;
            // If the lookup does not yield a NotificationManager, the variable stays null and is
            // still passed to createNotificationChannel.
            if (GetSystemService(Context.NotificationService) is global::Android.App.NotificationManager manager)
            {
                notificationManager = manager;
            }
         
            // Notification channels exist only from API 26 (O); the called method checks the
            // version again with OperatingSystem.IsAndroidVersionAtLeast, which platform analyzers
            // recognise.
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                createNotificationChannel(notificationManager);
            }

            // The builder is bound to the channel id, which must match the channel created above
            // for the notification to show on API 26 and later.
            notification = new AndroidX.Core.App.NotificationCompat.Builder(this, ArriveTimeEstimation_NOTIFICATION_CHANNEL_ID);
            notification.SetAutoCancel(false);
            // Not ongoing at first; only a successful estimation pass in the worker sets it
            // ongoing.
            notification.SetOngoing(false);
            notification.SetSmallIcon(Resource.Drawable.actappicon);
            notification.SetContentTitle("QualaRen");
            notification.SetContentText(QualaRen.Resources.Languages.Strings.UseAutoRouteEstimation); ;

#pragma warning disable CA1416 // Validate platform compatibility
#pragma warning restore CA1416 // Validate platform compatibility

            
                // Enters the foreground state with the first version of the notification; later
                // calls with the same id only update it.
                StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());

            // The foreground start above comes first, as the platform requires it soon after the
            // start command; the permission prompts may take the user's time.
            try
            {
                // A failure in the permission prompts is logged and does not stop the worker from
                // being started below.
                await this.CheckPermissions();
            }
            catch (System.Exception ex)
            {
                await App.LogException(ex, "Error", "", "OK");
            }

            // For example, a second START_SERVICE while a loop runs finds an uncancelled source
            // and does nothing; after STOP_SERVICE, or after the loop has ended, the source is
            // cancelled and a new worker is made.
            if (ArriveTimeEstimationStop == null || ArriveTimeEstimationStop.IsCancellationRequested)
            {
                // The lambda captures the local copy, so the thread keeps its own source even if a
                // later start replaces the field.
                var stop = ArriveTimeEstimationStop = new CancellationTokenSource();
                ThreadArriveTimeEstimation = new Thread(() => ArriveTimeEstimationSender(stop));
                ThreadArriveTimeEstimation.Name = "ArriveTimeEstimation";
                ThreadArriveTimeEstimation.Start();
            }
        }

        /// <summary>
        /// The channel uses Low importance, so its notifications appear without sound.
        /// </summary>
        private void createNotificationChannel(global::Android.App.NotificationManager notificationManager)
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(26))
            {
                var channel = new global::Android.App.NotificationChannel(ArriveTimeEstimation_NOTIFICATION_CHANNEL_ID, ArriveTimeEstimation_NOTIFICATION_CHANNEL_NAME, NotificationImportance.Low);

                notificationManager.CreateNotificationChannel(channel);
            }
        }



        /// <summary>
        /// Returning null means clients cannot bind; the service is driven only by start intents.
        /// </summary>
        public override global::Android.OS.IBinder OnBind(global::Android.Content.Intent intent)
        {
            return null;
        }

        /// <summary>
        /// A null intent, which the system delivers when it recreates a sticky service, fails both
        /// action checks and falls to the else branch, which starts the work again.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) 
        {
            if (intent?.Action == "START_SERVICE")
            {
                startForegroundService();
            }
            else if (intent?.Action == "STOP_SERVICE")
            {
                // Cancelling ends the worker at its next loop check or interrupts its token-aware
                // Task.Delay; removing the foreground state also removes the notification.
                ArriveTimeEstimationStop?.Cancel();
                StopForeground(StopForegroundFlags.Remove);
                // StopSelfResult with this startId stops the service only if no newer start
                // request has arrived since.
                StopSelfResult(startId);
            }
            else
            {
                startForegroundService();
            }
            // Sticky asks the system to recreate the service after it is killed; the recreated
            // service gets a null intent, which is handled as a start.
            return StartCommandResult.Sticky;
        }

        private async Task CheckPermissions()
        {
            // LocationAlways covers location access while the app is in the background, which the
            // worker loop needs.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            if (status != PermissionStatus.Granted)
            {
                // ShouldShowRationale reports whether the platform advises explaining the request
                // first; the alert is awaited before the system prompt is shown.
                if (Permissions.ShouldShowRationale<Permissions.LocationAlways>())
                {
                    // Prompt the user with additional information as to why the permission is needed
                    await Shell.Current.DisplayAlert(QualaRen.Resources.Languages.Strings.NeedsPermission, "Saapumisajan automaattinen laskeminen tarvitsee paikkatiedon käyttämiseen luvan 'Aina'", "OK");
                }

                // The request result is not acted on here; the worker loop checks the permission
                // on every pass and waits while it is not granted.
                status = await Permissions.RequestAsync<Permissions.LocationAlways>();
            }

            // The Battery permission is checked and requested in the same way as location, with
            // its own rationale text.
            PermissionStatus backgroundOptimizationPermissionStatus = await Permissions.CheckStatusAsync<Permissions.Battery>();

            if (backgroundOptimizationPermissionStatus != PermissionStatus.Granted)
            {
                if (Permissions.ShouldShowRationale<Permissions.Battery>())
                {
                    // Prompt the user with additional information as to why the permission is needed
                    await Shell.Current.DisplayAlert(QualaRen.Resources.Languages.Strings.NeedsPermission, QualaRen.Resources.Languages.Strings.PermissionTextForBatteryOptimization, "OK");
                }

                status = await Permissions.RequestAsync<Permissions.Battery>();
            }
        }

        /// <summary>
        /// Polling loop on a dedicated thread. Each pass waits the configured interval, then posts
        /// one location-and-route job to the main thread. It exits when the service is stopped or
        /// the user is signed out, and the sign-out exits mark the notification auto-cancelable.
        /// </summary>
        public async void ArriveTimeEstimationSender(CancellationTokenSource stop)
        {

            // The outer try catches anything that escapes the loop, and its finally cancels the
            // source so that a later start sees IsCancellationRequested and can create a new
            // worker.
            try
            {

                bool isBusy = false;
                bool isProcessInterrupted = false;
                // A 10 second delay is used until a pass reads the configured interval from the
                // API service.
                int interval = 1000 * 10; //delay in between

                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        // Skip if user is not signed in
                        if (App.user == null)
                        {
                            // Exiting when nobody is signed in makes the notification
                            // auto-cancelable so it can be dismissed; the return still runs the
                            // outer finally, which cancels the source.
                            Console.WriteLine("User is not signed in. Exiting ArriveTimeEstimation sending thread");
                            notification.SetAutoCancel(true);
                            notification.SetOngoing(false);
                            StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());
                            return;
                        }


                        // The expiry is compared with local time; Thread.Sleep does not observe
                        // the stop token, so a stop requested during the sleep takes effect at the
                        // next loop check.
                        if (App.user.AuthenticationExpiresLocal < System.DateTime.Now)
                        {
                            System.Diagnostics.Debug.WriteLine("AuthenticationExpried");
                            Thread.Sleep(interval);
                            continue;
                        }

#pragma warning disable CA1416 // Validate platform compatibility
#pragma warning restore CA1416 // Validate platform compatibility


                        // The permission is checked again on every pass, so granting it later in
                        // settings resumes the work without a restart.
                        var permissionGranted = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
#pragma warning restore CA1416 // Validate platform compatibility

                        if (permissionGranted != PermissionStatus.Granted)
                        {
                            Console.WriteLine("LocationAlways permission status: " + permissionGranted.ToString() + ". Waiting for permission to change...");
                            Thread.Sleep(interval);
                            continue;
                        }

                        // If the service cannot be resolved, the interval keeps its previous
                        // value, and the main-thread job skips all API work.
                        var apiservice = ServiceHelper.GetService<APIService>();
                        if (apiservice != null)
                        {
                            // Poll interval in seconds, with "60" as the default, also for a value
                            // that does not parse; "60" gives 60000 ms.
                            var IntervalSetting = apiservice.ConfigEndpoint.GetConfigValueByName("MauiAppPollIntervalInSeconds", "60");
                            int intervalSeconds;
                            if (!int.TryParse(IntervalSetting, out intervalSeconds)) intervalSeconds = 60;
                            // A setting of "30" gives 30000 ms; the same interval also sets the
                            // location timeout inside the job.
                            interval = intervalSeconds * 1000;
                        }

                        // Passing the token lets a stop cut this wait short; the resulting
                        // cancellation exception goes to the inner catch, and the loop condition
                        // then ends the loop.
                        await Task.Delay(interval, stop.Token);


                        var connectivity = ServiceHelper.GetService<IConnectivity>();
                        // Without internet access the text is changed, and a second delay without
                        // the token follows, so an offline pass waits two intervals, for example
                        // 120 s with a 60 s setting.
                        if (connectivity.NetworkAccess != NetworkAccess.Internet)
                        {

                            notification.SetOngoing(false);
                            notification.SetContentText(QualaRen.Resources.Languages.Strings.ProblemInternet);
                            base.StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());
                            await Task.Delay(interval);
                            continue;
                        }


                        // Skip if user is not signed in
                        if (App.user == null || App.user.Role == null)
                        {
                            // Sign-in is checked again after the wait because the user may have
                            // signed out meanwhile; a user without a role also ends the loop, and
                            // the notification is left dismissable.
                            Console.WriteLine("User is not signed in or has no role. Exiting ArriveTimeEstimation sending thread");
                            notification.SetOngoing(false);
                            notification.SetContentText("Saapumisajan päivitys on keskytynyt");
                            notification.SetAutoCancel(true);
                            base.StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());
                            return;
                        }

                        // An expired MSAL token only changes the notification text and skips to
                        // the next pass, which waits a full interval again before rechecking.
                        if (PublicClientSingleton.Instance.MSALClientHelper.AuthResult.ExpiresOn < DateTime.Now)
                        {
                            notification.SetOngoing(false);
                            notification.SetContentText("Autentikointi on vanhentunut");
                            base.StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());
                            continue;
                        }

                        // Avoid location received before previous location is sent to server
                        if (isBusy) continue;

                        // The job is posted and not awaited, so the loop goes straight on to its
                        // next wait; isBusy is set and cleared inside the job, so a pass that
                        // finds a job still running posts nothing.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {

                            try
                            {

                                isBusy = true;

                                // The location timeout is 90 percent of the interval; with 60000
                                // ms that is 54000 ms, so the lookup gives up before the next pass
                                // is due.
                                var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromMilliseconds(interval * 0.9));
                                var location = await Geolocation.GetLocationAsync(request);

                                if (location != null)
                                {
                                    Console.WriteLine("[" + DateTime.Now.ToString() + "] Location " + location.Longitude.ToString() + "  / " + location.Latitude.ToString());

                                    if (apiservice != null)
                                    {
                                        // A null enrollment list or an empty mission list ends the
                                        // job early; the finally block below still clears isBusy.
                                        var enrollments = await apiservice.EnrollmentEndpoint.GetMyEnrollments();
                                        if (enrollments == null)
                                        {
                                            return;
                                        }
                                        List<ActDataModels.Models.Mission> missionList = apiservice.MissionEndpoint.missionList.ToList();
                                        if (!missionList.Any())
                                        {
                                            return;
                                        }

                                        Station DestinationStation = null;

                                        ActDataModels.Models.Enrollment MyEnrollment = null;

                                        // The last enrollment with a future estimated arrival
                                        // wins; for each match the station is fetched using the
                                        // saved default station id, or 0 if none was saved.
                                        foreach (var enroll in enrollments)
                                        {
                                            if (enroll.EstimatedArriveTime != null && enroll.EstimatedArriveTime > DateTime.UtcNow)

                                            {
                                                var StationID = Preferences.Default.Get("MyDefaultStationID", 0);
                                                var station = await apiservice.GroupEndpoint.GetStationAsync(StationID);

                                                DestinationStation = station;
                                                MyEnrollment = enroll;
                                            }
                                        }

                                        if (location != null)
                                        {
                                            // A route is requested only when the station has
                                            // coordinates that are neither null nor zero.
                                            if (DestinationStation != null && DestinationStation.Latitude != null && DestinationStation.Longitude != null && DestinationStation.Latitude != 0 && DestinationStation.Longitude != 0)
                                            {
                                                //Azure Maps API uses the positions in longitude, latitude order
                                                ActDataModels.Models.WgsPositionDto Position = new ActDataModels.Models.WgsPositionDto(location.Longitude,location.Latitude );
                                                
                                                // The route runs from the current position to the
                                                // station, both given in longitude, latitude order.
                                                List<ActDataModels.Models.WgsPositionDto> routePoints = new List<ActDataModels.Models.WgsPositionDto> 
                                                { Position , new ActDataModels.Models.WgsPositionDto((double)DestinationStation.Longitude, (double)DestinationStation.Latitude) };

                                                // A failed status or an empty body ends the job
                                                // without changing the notification.
                                                var response = await apiservice.RoutingEndpoint.GetRouteSummary(routePoints);
                                                if (!response.IsSuccessStatusCode)
                                                {
                                                    return;
                                                }

                                                var result = await response.Content.ReadAsStringAsync();
                                                if (result == string.Empty)
                                                {
                                                    return;
                                                }

                                                ActDataModels.Models.RouteDirectionsSummaryDto summary = Newtonsoft.Json.JsonConvert.DeserializeObject<ActDataModels.Models.RouteDirectionsSummaryDto>(result);

                                                // Takes the first route's travel time; the cast to
                                                // int truncates it, so 12.8 minutes becomes 12.
                                                var ArrivalTimeMinutes = summary.Routes[0].Summary.TravelTimeDuration?.TotalMinutes;

                                                int ArrivalTimeMinutesInt = (int) ArrivalTimeMinutes;

                                                // Built from the reverse-geocoded addresses of both
                                                // route points, joined with " - ".
                                                string RoutePathString = string.Empty;

                                                //let's iterate positions with reverse-searchlist
                                                foreach (var geoPosition in routePoints)
                                                {

                                                    // Each point is reverse-geocoded in turn; a failed
                                                    // response adds nothing for that point.
                                                    var responseAddress = await apiservice.RoutingEndpoint.GetAddress(geoPosition);

                                                    if (responseAddress.IsSuccessStatusCode)
                                                    {
                                                        var getAddressResult = await responseAddress.Content.ReadAsStringAsync();
                                                        ActDataModels.Models.ReverseSearchAddressResultDto resultObj = Newtonsoft.Json.JsonConvert.DeserializeObject<ActDataModels.Models.ReverseSearchAddressResultDto>(getAddressResult);

                                                        if (resultObj != null)
                                                        {
                                                            if (RoutePathString.Length > 0)
                                                            {
                                                                RoutePathString = RoutePathString + " - ";
                                                            }
                                                            // Prefers street name and number, then street name,
                                                            // each followed by the municipality; when no address
                                                            // comes back, the point's latitude and longitude are
                                                            // used instead.
                                                            var addressItem = resultObj.Addresses.FirstOrDefault();
                                                            if (addressItem != null)
                                                            {
                                                                if (addressItem.Address.StreetNameAndNumber != null)
                                                                {
                                                                    RoutePathString = RoutePathString + addressItem.Address.StreetNameAndNumber + ", " + addressItem.Address.Municipality;
                                                                }
                                                                else
                                                                {
                                                                    RoutePathString = RoutePathString + addressItem.Address.StreetName + ", " + addressItem.Address.Municipality;
                                                                }
                                                            } else
                                                            {
                                                                RoutePathString = RoutePathString + geoPosition.PosLat.ToString() + ", " + geoPosition.PosLon.ToString();
                                                            }
                                                        }
                                                    }

                                                }

                                                // Only estimates longer than one minute lead to a
                                                // send request.
                                                if (ArrivalTimeMinutesInt > 1)
                                                {
                                                    if (MyEnrollment.EstimatedArriveTime != null && MyEnrollment.EstimatedArriveTime > DateTime.UtcNow)
                                                    {
                                                        // Compares the enrollment's arrival with now plus
                                                        // the travel time. For example, arrival at 10:30
                                                        // UTC, now 10:10 and 12 minutes of travel give an 8
                                                        // minute difference, so the action name and the
                                                        // request time are stored in Preferences.
                                                        if ((((DateTime)MyEnrollment.EstimatedArriveTime).Subtract(DateTime.UtcNow.AddMinutes(ArrivalTimeMinutesInt)).TotalMinutes) != 0)
                                                        {
                                                            Preferences.Set("SendEnrollment", "ACCEPT_ACTION");
                                                            Preferences.Set("SendEnrollmentRequestedTime", DateTime.Now);
                                                        }
                                                    }
                                                }

                                                // A successful pass clears the interruption flag, so
                                                // a later error is reported again, and marks the
                                                // notification ongoing.
                                                if (App.user != null)
                                                {
                                                    isProcessInterrupted = false;

                                                    notification.SetOngoing(true);
                                                    notification.SetContentText(QualaRen.Resources.Languages.Strings.UseAutoRouteEstimation);
                                                    base.StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());
                                                }
                                            }
                                        }
                                    }


                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Only the first error in a run of failures is logged and shown;
                                // later errors stay silent until a successful pass resets the
                                // flag.
                                if (isProcessInterrupted == false)
                                {
                                    isProcessInterrupted = true;

                                    await App.LogException(ex, "Error", "Saapumisajan lähetyksessä on ongelma", "OK");

                                    notification.SetOngoing(false);
                                    notification.SetContentText("Saapumisajan taustapäivitystoiminto on keskeytetty");
                                    base.StartForeground(ArriveTimeEstimation_NOTIFICATION_ID, notification.Build());
                                }

                            }

                            finally
                            {
                                // Clearing isBusy here covers the early returns and exceptions, so
                                // the next pass can post a new job.
                                isBusy = false;
                            }

                        }
                        );
                    }
                    catch (System.Exception e)
                    {

                        // Errors in one pass, including the cancellation of the token-aware delay,
                        // are logged and the loop carries on to its condition check.
                        Console.WriteLine("error in ArriveTimeEstimationSENDER Loop" + e.Message);
                    }

                }
            }
            catch (System.Exception e)
            {

                // Reached only by errors that escape the inner handler; the finally below still
                // runs.
                Console.WriteLine("error in ArriveTimeEstimationSENDER " + e.Message);
            }
            finally
            {
                // Runs on every exit from the loop, whether by stop, sign-out or error, so the
                // next start creates a fresh worker.
                stop.Cancel();
            }

        }
    }
}
