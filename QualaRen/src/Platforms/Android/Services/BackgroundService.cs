/*
 * Runs a location-type foreground service that, while a signed-in user has background location
 * permission, reads the device position once per configured interval and sends it to the server as
 * the user's entity position. startForegroundService shows the notification, asks for permissions
 * and starts a single sender thread, guarded by isSenderRunning. That thread checks sign-in, token
 * expiry, permission and connectivity on each pass. It then posts the location read and upload to
 * the main thread, and the isBusy flag makes a pass skip posting while an earlier job is
 * unfinished. One shared notification builder is edited and rebuilt to report each state to the
 * user.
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
using System.Diagnostics;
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
    /// The fixed Java name keeps the Android component name stable so the manifest and any intents
    /// can refer to it.
    /// </summary>
    [Service(Name = "com.pribenia.qualaren.BackgroundService", ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeLocation)]
    public class BackgroundService : global::Android.App.Service
    {

        /// <summary>
        /// Holds the thread started in startForegroundService; the loop it runs is
        /// GpsLocationSender.
        /// </summary>
        Thread ThreadGpsLocationSender;
        /// <summary>
        /// Shared by the channel created in createNotificationChannel and the builder in
        /// startForegroundService; both must use the same id for the notification to appear on API
        /// 26 and later.
        /// </summary>
        String LOCATIONING_NOTIFICATION_CHANNEL_ID = "1000";
        /// <summary>
        /// Every StartForeground call passes this id, so each rebuild replaces the one visible
        /// notification instead of adding another.
        /// </summary>
        int LOCATIONING_NOTIFICATION_ID = 1;
        /// <summary>
        /// User-visible channel name, shown in the system's notification settings for this app.
        /// </summary>
        String LOCATIONING_NOTIFICATION_CHANNEL_NAME = "Paikanlähetys";

        // Set while the sender loop runs, so a repeated start command starts no second loop.
        bool isSenderRunning;

        /// <summary>
        /// One builder shared by the start path, the sender loop and the main-thread jobs; each
        /// state change edits it and calls StartForeground again with a fresh Build to refresh the
        /// shown notification. A new builder replaces it on every start command.
        /// </summary>
        private AndroidX.Core.App.NotificationCompat.Builder notification;
        /// <summary>
        /// Called from OnStartCommand without being awaited, so OnStartCommand returns while the
        /// permission prompts may still be pending.
        /// </summary>
        private async void startForegroundService()
        {
            global::Android.App.NotificationManager notificationManager = null;
            if (GetSystemService(Context.NotificationService) is global::Android.App.NotificationManager manager)
            {
                notificationManager = manager;
            }
            // BuildVersionCodes.O is API 26, the same level createNotificationChannel checks
            // before creating the channel.
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                createNotificationChannel(notificationManager);
            }

            // The builder refers to the channel by id; the channel must exist before the
            // notification is posted on API 26 and later.
            notification = new AndroidX.Core.App.NotificationCompat.Builder(this, LOCATIONING_NOTIFICATION_CHANNEL_ID);
            notification.SetAutoCancel(false);
            // Ongoing keeps the notification from being swiped away while sending runs; error and
            // stop states set it back to false.
            notification.SetOngoing(true);
            notification.SetSmallIcon(Resource.Drawable.greenbus_nav2);
            notification.SetContentTitle("QualaRen");
            notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsStarting);

#pragma warning disable CA1416 // Validate platform compatibility
#pragma warning restore CA1416 // Validate platform compatibility

            // From API 34 a location-type foreground service must state its type when it starts,
            // or the platform rejects the start.
            if (OperatingSystem.IsAndroidVersionAtLeast(34))
            {
                StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build(), global::Android.Content.PM.ForegroundService.TypeLocation);
            }
            else
            {
                // Below API 34 the two-argument overload is used, and the location type comes from
                // the Service attribute on the class.
                StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
            }

            //Startup requires location access permissions and battery optimization settings
            try
            {
                // The prompts come after StartForeground, so the foreground start is not held up
                // by the user. A failure here is only logged, and the sender thread still starts.
                await this.CheckPermissions();
            }
            catch (System.Exception ex)
            {
                await App.LogException(ex, "Error", "", "OK");
            }

            // isSenderRunning is set here before the thread starts and cleared only in the loop's
            // finally, so a repeated start command only rebuilds the notification.
            if (!isSenderRunning)
            {
                isSenderRunning = true;
                // GpsLocationSender is async void, so this thread runs it only up to its first
                // await that does not complete at once. After that the loop continues on
                // thread-pool continuations, because a new thread has no synchronization context.
                ThreadGpsLocationSender = new Thread(GpsLocationSender);
                ThreadGpsLocationSender.Name = "GPSLocationSender";
                ThreadGpsLocationSender.Start();
            }
        }

        private void createNotificationChannel(global::Android.App.NotificationManager notificationManager)
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(26))
            {
                // Low importance lets the notification show without sound.
                var channel = new global::Android.App.NotificationChannel(LOCATIONING_NOTIFICATION_CHANNEL_ID, LOCATIONING_NOTIFICATION_CHANNEL_NAME, NotificationImportance.Low);

                notificationManager.CreateNotificationChannel(channel);
            }
        }



        public override global::Android.OS.IBinder OnBind(global::Android.Content.Intent intent)
        {
            // Binding is not supported; clients can only start the service with intents.
            return null;
        }

        /// <summary>
        /// Every start command, including a sticky restart with a null intent, calls
        /// startForegroundService again; a sender thread starts only when none is running.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // The intent's action is not examined, so every start command, whatever its action,
            // leads to the same start path.
            startForegroundService();
            // Sticky asks the system to recreate the service after it is killed, which calls
            // OnStartCommand again with a null intent.
            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Requests background location and battery exemption, then reads the fine, coarse and
        /// background location grants; those results are not used afterwards.
        /// </summary>
        private async Task CheckPermissions()
        {
            // A prompt is shown only when "Always" location is not yet granted; the rationale
            // comes first only when the platform reports that one is due.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
            if (status != PermissionStatus.Granted)
            {
                if (Permissions.ShouldShowRationale<Permissions.LocationAlways>())
                {
                    // Prompt the user with additional information as to why the permission is needed
                    await Shell.Current.DisplayAlert(QualaRen.Resources.Languages.Strings.NeedsPermission, QualaRen.Resources.Languages.Strings.PermissionTextForTransferringLocation, "OK");
                }
                status = await Permissions.RequestAsync<Permissions.LocationAlways>();
            }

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

            // CheckSelfPermission reads the current grant for each manifest permission without
            // prompting the user.
            global::Android.Content.PM.Permission permissionCoarse = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.AccessCoarseLocation);
            global::Android.Content.PM.Permission permissionFine = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.AccessFineLocation);
            if (OperatingSystem.IsAndroidVersionAtLeast(34))
            {
                global::Android.Content.PM.Permission permissionBackgroundFine = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(this, global::Android.Manifest.Permission.AccessBackgroundLocation);
            }
        }

        /// <summary>
        /// Endless loop that refreshes MyEntity's position fields and posts them to the server once
        /// per interval. It exits only on sign-out.
        /// </summary>
        public async void GpsLocationSender()
        {

            // The outer handler catches anything that escapes the loop, and its finally lets a
            // later start command launch a new sender.
            try
            {
                bool isBusy = false;

                bool isLocationSendingInterrupted = false;
                // Starting delay of 10 s, used until the server config replaces it below.
                int interval = 1000 * 10; //delay in between
                // The only exits are the sign-out returns; exceptions in a pass are caught by the
                // inner handler, and the loop continues.
                while (true) //endless loop
                {
                    try
                    {
                        // Skip if user is not signed in
                        if (App.user == null)
                        {
                            Console.WriteLine("User is not signed in. Exiting location sending thread");
                            notification.SetOngoing(false);
                            notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsStopped);
                            base.StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
                            return;
                        }

                        // After local expiry the loop sleeps and retries instead of exiting, so
                        // signing in again resumes sending without restarting the service.
                        if (App.user.AuthenticationExpiresLocal < System.DateTime.Now)
                        {
                            System.Diagnostics.Debug.WriteLine("AuthenticationExpried");
                            // Thread.Sleep blocks whichever thread runs this pass: the dedicated
                            // thread before the first await, a pool thread after it.
                            Thread.Sleep(interval);
                            continue;
                        }

#pragma warning disable CA1416 // Validate platform compatibility
#pragma warning restore CA1416 // Validate platform compatibility


                        // The permission is read on every pass, so a grant or revoke after start
                        // takes effect without restarting the service.
                        var permissionGranted = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
#pragma warning restore CA1416 // Validate platform compatibility

                        // Without "Always" location, the loop keeps polling every interval instead
                        // of stopping.
                        if (permissionGranted != PermissionStatus.Granted)
                        {
                            Console.WriteLine("LocationAlways permission status: " + permissionGranted.ToString() + ". Waiting for permission to change...");
                            Thread.Sleep(interval);
                            continue;
                        }

                        var apiservice = ServiceHelper.GetService<APIService>();
                        // If APIService is not resolved, the interval keeps its previous value,
                        // and the main-thread job skips the upload.
                        if (apiservice != null)
                        {
                            // Interval in seconds with a default of "10"; e.g. "10" gives 10000
                            // ms. An unparsable value gives the default too.
                            var IntervalSetting = apiservice.ConfigEndpoint.GetConfigValueByName("MauiAppUnitLocationSendingIntervalInSeconds", "10");
                            int intervalSeconds;
                            if (!int.TryParse(IntervalSetting, out intervalSeconds)) intervalSeconds = 10;
                            interval = intervalSeconds * 1000;
                        }

                        // The delay comes before the network and sign-in checks, so the first
                        // position is sent one full interval after start. No token is passed, so
                        // this wait cannot be cut short.
                        await Task.Delay(interval);


                        var connectivity = ServiceHelper.GetService<IConnectivity>();
                        // When offline, the extra delay below plus the one at the top of the loop
                        // make two intervals between checks.
                        if (connectivity.NetworkAccess != NetworkAccess.Internet)
                        {

                            notification.SetOngoing(false);
                            notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsCancelledNoConnection);
                            base.StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
                            await Task.Delay(interval);
                            continue;
                        }


                        // Skip if user is not signed in
                        if (App.user == null || App.user.Role == null)
                        {
                            // Sign-in is checked again because the user may have signed out during
                            // the delay; a user with no role also ends the thread.
                            Console.WriteLine("User is not signed in or has no role. Exiting location sending thread");
                            notification.SetOngoing(false);
                            notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsStopped);
                            base.StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
                            return;
                        }


                        // The token expiry is checked apart from App.user's own expiry; the loop
                        // goes back to the top, where the next delay provides the wait.
                        if (PublicClientSingleton.Instance.MSALClientHelper.AuthResult.ExpiresOn < DateTime.Now)
                        {
                            notification.SetOngoing(false);
                            notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsCancelledAuthenticationExpired);
                            base.StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
                            continue;
                        }

                        // Avoid location received before previous location is sent to server
                        if (isBusy) continue;

                        // BeginInvokeOnMainThread returns at once, so the loop moves to its next
                        // delay without waiting for this job to finish.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {

                            try
                            {
                                // isBusy is written here on the main thread and read by the loop,
                                // so a pass that arrives while this job still runs posts nothing.
                                isBusy = true;

                                // The location timeout is 90% of the interval, e.g. 9 s for a 10 s
                                // interval, so a fix is normally ready before the next pass.
                                var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromMilliseconds(interval * 0.9));
                                Location location = await Geolocation.GetLocationAsync(request);

                                // With no fix, nothing is sent, the notification stays as it was,
                                // and the finally block clears isBusy.
                                if (location != null)
                                {
                                    Console.WriteLine("[" + DateTime.Now.ToString() + "] Location " + location.Longitude.ToString() + "  / " + location.Latitude.ToString());

                                    if (apiservice != null)
                                    {
                                        // MyEntity is changed in place, so
                                        // updateEntityLocationAsync sends the state that the
                                        // entity holds at that moment.
                                        var myUnit = apiservice.EntityEndpoint.MyEntity;

                                        if (myUnit == null)
                                        {
                                            // Returning inside the lambda ends only this attempt;
                                            // the finally block still clears isBusy.
                                            return;
                                        }

                                        myUnit.PosLat = location.Latitude;
                                        myUnit.PosLon = location.Longitude;
                                        // The timestamp is stored in UTC, regardless of the
                                        // device's time zone.
                                        myUnit.PosTime = location.Timestamp.UtcDateTime;
                                        // Course is copied as it is, so a fix without a heading
                                        // also clears the stored heading.
                                        myUnit.PosHeading = location.Course;
                                        // Accuracy and altitude keep their previous values when
                                        // the new fix lacks them. Speed is cleared instead, so a
                                        // stale speed is never sent.
                                        if (location.Accuracy != null)
                                        {
                                            // Casts truncate to whole units, e.g. an accuracy of
                                            // 4.7 is stored as 4.
                                            myUnit.PosAccuracy = (int?)location.Accuracy;
                                        }

                                        if (location.Altitude != null)
                                        {
                                            myUnit.PosHeight = (int?)location.Altitude;
                                        }

                                        if (location.Speed != null)
                                        {
                                            myUnit.PosSpeed = (int?)location.Speed;
                                        }
                                        else
                                        {
                                            myUnit.PosSpeed = null;
                                        }

                                        // Sign-in is checked again, since the user may have signed
                                        // out while the fix was awaited.
                                        if (App.user != null)
                                        {
                                            // Exceptions thrown by the update are handled by the
                                            // catch below, which shows the alert and the cancelled
                                            // notification.
                                            await apiservice.EntityEndpoint.updateEntityLocationAsync();
                                            // A successful send re-arms the error alert and
                                            // restores the running notification.
                                            isLocationSendingInterrupted = false;
                                            notification.SetOngoing(true);
                                            notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsRunning);
                                            base.StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
                                        }
                                    }


                                }

                            }
                            catch (Exception ex)
                            {
                                // Only the first failure in a run of consecutive failures alerts
                                // the user; later ones only reset isBusy.
                                if (isLocationSendingInterrupted == false)
                                {
                                    isLocationSendingInterrupted = true;

                                    await App.LogException(ex, "Error", "Paikkatiedon lähetyksessä on ongelma", "OK");

                                    if (ex is System.Net.Http.HttpRequestException httpe)
                                    {
                                        if (httpe.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
                                        {
                                            var myUnit = apiservice.EntityEndpoint.MyEntity;
                                            string SerializedMyUnit = System.Text.Json.JsonSerializer.Serialize(myUnit);
                                        }
                                    }
                                    
                                    
                                    // The cancelled state stays on the notification until a later
                                    // successful send sets the running text again.
                                    notification.SetOngoing(false);
                                    notification.SetContentText(QualaRen.Resources.Languages.Strings.LocationSendingIsCancelled);
                                    base.StartForeground(LOCATIONING_NOTIFICATION_ID, notification.Build());
                                }

                            }

                            finally
                            {
                                // Always cleared, so a failed or aborted attempt does not block
                                // later passes.
                                isBusy = false;
                            }

                        }
                        );

                    }
                    catch (System.Exception e)
                    {

                        // The failure is written to the console only, and the loop goes on to its
                        // next pass.
                        Console.WriteLine("error in GPSLOCATIONSENDER Loop" + e.Message);
                    }

                }

            }
            catch (System.Exception e)
            {

                Console.WriteLine("error in GPSLOCATIONSENDER " + e.Message);
            }
            finally
            {
                // Cleared on every exit, including the sign-out returns, so the next start command
                // can start a new sender thread.
                isSenderRunning = false;
            }

        }

    }

}
