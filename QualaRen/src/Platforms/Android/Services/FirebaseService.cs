using ActDataModels.Models;
using Android.App;
using AndroidX.Core.App;
using Firebase.Messaging;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using Newtonsoft.Json;

namespace QualaRen.Platforms.Android.Services;

// Use the service name here to uniquely identify from other apps on a device
// which service's action to invoke
[Service(Name = "com.pribenia.qualaren.FirebaseService", Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
public class FirebaseService : FirebaseMessagingService
{
	// Android creates this service itself from the manifest entry, so it needs a public
	// parameterless constructor.
	public FirebaseService() { }

	// Critical notifications whose raised ringer mode and volume are not yet restored, and the
	// settings from before the first of them, which the last restore puts back.
	static readonly object raisedLock = new();
	static int raisedNotifications;
	static global::Android.Media.RingerMode savedRingMode;
	static int savedNotificationVolume;

	// Stores the new token and marks it as new so later code can tell it still has to be sent on;
	// any earlier token is replaced.
	public override async void OnNewToken(string token)
	{
		base.OnNewToken(token);
		if (Preferences.ContainsKey("DeviceToken"))
		{
			Preferences.Remove("DeviceToken");
		}
		Preferences.Set("DeviceToken", token);
		Preferences.Set("IsTokenNew", "true");
		await App.LogInfo("Received FCM DeviceToken", true);
	}
	// Nothing is shown unless a user is saved in preferences, and the receive time is always
	// recorded in UTC "u" format first.
	public override async void OnMessageReceived(RemoteMessage message)
	{
		try
		{
			base.OnMessageReceived(message);
			Preferences.Set("FcmReceived", DateTime.UtcNow.ToString(@"u"));
			// Background processing reference:
			//		https://learn.microsoft.com/en-us/dotnet/maui/platform-integration/notifications?tabs=android#obtain-notification-permission
			//		https://learn.microsoft.com/en-us/azure/notification-hubs/xamarin-notification-hubs-push-notifications-android-fcm
			//		https://firebase.google.com/docs/cloud-messaging/android/receive
			//		https://learn.microsoft.com/en-us/xamarin/android/platform/services-and-notifications/notifications/remote-notifications-with-fcm?tabs=vswin
			var notification = message.GetNotification();
			if (Preferences.ContainsKey("user"))
			{
				// Notification object reference: https://firebase.google.com/docs/reference/android/com/google/firebase/messaging/RemoteMessage.Notification
				// notification != null when app in foreground, notification == null when app in background
				SendNotification(notification, message.Data);
				// An open main page follows the "NavigateTo" of the message.
				CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new QualaRen.Models.PushNotificationReceived(notification?.Body ?? message.Data.Values.FirstOrDefault()));

				string logMessage = "Received FCM Notification: ";
				if (notification != null)
				{
					logMessage = logMessage + "ChannelID: " + notification.ChannelId + ", EventTime: " + notification.EventTime;
				}
				else
				{
					// This assignment replaces the prefix instead of appending, so the null case
					// logs without "Received FCM Notification: ".
					logMessage = "notification object = null";
				}
				if (message != null)
				{
					logMessage = logMessage + ", messageID: " + message.MessageId;
				}
				else
				{
					logMessage += ", message = null";
				}
				logMessage = logMessage + ", LocaltimeUTC: " + DateTime.UtcNow.ToString();
				_ = App.LogInfo(logMessage, true);
			}
			else
			{
				string logMessage = "Received FCM Notification, but user not logged in and notification not shown: ";
				if (message != null)
				{
					logMessage = logMessage + "messageID: " + message.MessageId;
				}
				else
				{
					logMessage += "message = null";
				}
				logMessage = logMessage + ", LocaltimeUTC: " + DateTime.UtcNow.ToString();
				_ = App.LogInfo(logMessage, true);
			}
			// Runs after the logging branches and outside any null check on message, so a null
			// message reaches the catch block here.
			if (message.Priority != message.OriginalPriority)
			{
				_ = App.LogInfo("Notification priority had changed: Priority: " + message.Priority + ", OriginalPriority:" + message.OriginalPriority, true);
			}
		}
		catch (Exception e)
		{
			await App.LogException(e, "Error!", "Problem receiving notification", "OK");
		}
	}

	// Treats a visible process as foreground as well.
	public bool foregrounded() {
		global::Android.App.ActivityManager.RunningAppProcessInfo RunningAppProcessInfo = new global::Android.App.ActivityManager.RunningAppProcessInfo();
		global::Android.App.ActivityManager.GetMyMemoryState(RunningAppProcessInfo);
		return (RunningAppProcessInfo.Importance == global::Android.App.Importance.Foreground || RunningAppProcessInfo.Importance == global::Android.App.Importance.Visible);
	}

		// Builds and posts one notification from the data payload; a notification object, when
		// present, overrides the data title and body.
		private async void SendNotification(RemoteMessage.Notification notification, IDictionary<string, string> data)
		{
			try
			{
				var intent = new global::Android.Content.Intent(this, typeof(MainActivity));
				intent.AddFlags(global::Android.Content.ActivityFlags.ClearTop);
				intent.AddFlags(global::Android.Content.ActivityFlags.SingleTop);
				intent.AddFlags(global::Android.Content.ActivityFlags.FromBackground);
				// Every data pair is copied onto the launch intent so MainActivity can read the
				// payload when the notification is tapped.
				foreach (var key in data.Keys)
				{
					var value = data[key];
					intent.PutExtra(key, value);
				}

				var objectType = "";
				var messageTitle = "Test";
				var messageBody = "";
				bool isCritical = false;    // Initialize to false
				if (data.ContainsKey("object_type"))
				{
					objectType = data["object_type"];
				}
				if (data.ContainsKey("message"))
				{
					messageBody = data["message"];
				}
				else
				{
					// Without a "message" key the first data value is used as body; with an empty
					// payload this is null.
					messageBody = data.Values.FirstOrDefault();
				}
				if (data.ContainsKey("title"))
				{
					messageTitle = data["title"];
				}
				if (data.ContainsKey("is_critical"))
				{
					// bool.Parse throws on anything other than "true" or "false" (any case), which
					// sends the whole notification to the catch block.
					isCritical = bool.Parse(data["is_critical"]);
				}
				if (notification != null)
				{
					messageTitle = notification.Title;
					messageBody = notification.Body;
				}

				var notificationChannelID = NotificationEvent.MISSIONS_NOTIFICATION_CHANNEL_ID;
				var notificationManager = (global::Android.App.NotificationManager)GetSystemService(NotificationService);
				var audioManager = (global::Android.Media.AudioManager)GetSystemService(AudioService);
				// The ringer mode and volume are captured before any change so the delayed task
				// can restore them; overlapping critical notifications restore the first one's.
				var originalRingMode = audioManager.RingerMode;
				var originalNotificationVolume = audioManager.GetStreamVolume(global::Android.Media.Stream.Notification);

				// Critical notifications raise the notification volume when Do Not Disturb access is granted
				//	See https://developer.android.com/reference/android/media/AudioManager
				if (isCritical && notificationManager.IsNotificationPolicyAccessGranted)
				{
					lock (raisedLock)
					{
						if (raisedNotifications++ == 0)
						{
							savedRingMode = originalRingMode;
							savedNotificationVolume = originalNotificationVolume;
						}
					}
					audioManager.RingerMode = global::Android.Media.RingerMode.Normal;
					int maxNotificationVolume = audioManager.GetStreamMaxVolume(global::Android.Media.Stream.Notification);
					// Targets 75% of the stream maximum but never lowers the volume: with max 7
					// and current 6, 7 * .75 = 5, so 6 is kept.
					int newVolume = (int)(maxNotificationVolume * .75);
					audioManager.SetStreamVolume(global::Android.Media.Stream.Notification, newVolume > originalNotificationVolume ? newVolume : originalNotificationVolume, 0);
				}

				// From API 31 a PendingIntent must state mutability, so Mutable is added only
				// there.
				var pendingIntentFlags = global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.S ? global::Android.App.PendingIntentFlags.Mutable | global::Android.App.PendingIntentFlags.UpdateCurrent | global::Android.App.PendingIntentFlags.OneShot : global::Android.App.PendingIntentFlags.UpdateCurrent | global::Android.App.PendingIntentFlags.OneShot;

				if (objectType == "Mission")
				{
					// Need to set critical flag inside this if because the IsNotificationPolicyAccessGranted can
					// change based on the user's settings, in the Android Settings App Notifications
					if (isCritical && notificationManager.IsNotificationPolicyAccessGranted)
					{
						notificationChannelID = NotificationEvent.CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID;
					}

					UserInfo user = null;
					if (Preferences.ContainsKey("user"))
					{
						var userString = Preferences.Get("user", "");
						user = JsonConvert.DeserializeObject<UserInfo>(userString);
					}
					// Show unique notification with action buttons for crew from here: https://stackoverflow.com/questions/18564804/android-notification-with-two-action-buttons-and-to-open-2-activities
					if (user?.Role.Name.Contains(UserInfo.crewRole.Key) == true)
					{
						var acceptIntent = new global::Android.Content.Intent(this, typeof(MainActivity));
						acceptIntent.SetAction("ACCEPT_ACTION");
						acceptIntent.AddFlags(global::Android.Content.ActivityFlags.ClearTop);
						acceptIntent.AddFlags(global::Android.Content.ActivityFlags.SingleTop);
						// All three pending intents share one request code, so they differ only by
						// action; the decline action keeps it from matching the accept intent.
						var acceptPendingIntent = global::Android.App.PendingIntent.GetActivity(this, NotificationEvent.MISSIONS_NOTIFICATION_ID, acceptIntent, pendingIntentFlags);

						var declineIntent = new global::Android.Content.Intent(this, typeof(MainActivity));
						// Having a separate intent.SetAction(string) call here provides the "DECLINE_ACTION"
						// string back for decline button clicked calls.
						declineIntent.SetAction("DECLINE_ACTION");
						declineIntent.AddFlags(global::Android.Content.ActivityFlags.ClearTop);
						declineIntent.AddFlags(global::Android.Content.ActivityFlags.SingleTop);
						var declinePendingIntent = global::Android.App.PendingIntent.GetActivity(this, NotificationEvent.MISSIONS_NOTIFICATION_ID, declineIntent, pendingIntentFlags);

						var activityPendingIntent = global::Android.App.PendingIntent.GetActivity(this, NotificationEvent.MISSIONS_NOTIFICATION_ID, intent, pendingIntentFlags);

						var enrollmentNotificationBuilder = new NotificationCompat.Builder(this, notificationChannelID)
						.AddAction(0, Strings.EnrollingYes, acceptPendingIntent)
						.AddAction(0, Strings.EnrollingNo, declinePendingIntent)
						.SetContentTitle(messageTitle)
						.SetSmallIcon(Resource.Drawable.notification_icon)
						.SetContentText(messageBody)
						.SetChannelId(notificationChannelID)
						.SetAutoCancel(true).SetPriority(NotificationCompat.PriorityMax)
						.SetContentIntent(acceptPendingIntent)
						.SetContentIntent(declinePendingIntent)
						.SetContentIntent(activityPendingIntent);

						var enrollmentNotificationManager = NotificationManagerCompat.From(this);
						// Reusing MISSIONS_NOTIFICATION_ID replaces any earlier mission
						// notification instead of stacking them.
						enrollmentNotificationManager.Notify(NotificationEvent.MISSIONS_NOTIFICATION_ID, enrollmentNotificationBuilder.Build());
					}
					else if (user?.Role.Name.Contains(UserInfo.staffRole.Key) != true)
					{
						var missionsPendingIntent = global::Android.App.PendingIntent.GetActivity(this, NotificationEvent.MISSIONS_NOTIFICATION_ID, intent, pendingIntentFlags);

						var missionsNotificationBuilder = new NotificationCompat.Builder(this, notificationChannelID)
						.SetContentTitle(messageTitle).SetSmallIcon(Resource.Drawable.notification_icon).SetContentText(messageBody)
						.SetChannelId(notificationChannelID)
						.SetAutoCancel(true).SetPriority(NotificationCompat.PriorityMax).SetContentIntent(missionsPendingIntent);

						var missionsNotificationManager = NotificationManagerCompat.From(this);
						missionsNotificationManager.Notify(NotificationEvent.MISSIONS_NOTIFICATION_ID, missionsNotificationBuilder.Build());
					}
				}
				else if (objectType == "Survey")
				{
					// Need to set critical flag inside this if because the IsNotificationPolicyAccessGranted can
					// change based on the user's settings, in the Android Settings App Notifications
					if (isCritical && notificationManager.IsNotificationPolicyAccessGranted)
					{
						notificationChannelID = NotificationEvent.CRITICALSURVEY_NOTIFICATION_CHANNEL_ID;
					}
					else
					{
						notificationChannelID = NotificationEvent.SURVEY_NOTIFICATION_CHANNEL_ID;
					}
					var surveyPendingIntent = global::Android.App.PendingIntent.GetActivity(this, NotificationEvent.SURVEY_NOTIFICATION_ID, intent, pendingIntentFlags);

					var surveyNotificationBuilder = new NotificationCompat.Builder(this, notificationChannelID)
					.SetContentTitle(messageTitle).SetSmallIcon(Resource.Drawable.notification_icon).SetContentText(messageBody)
					.SetChannelId(notificationChannelID).SetContentIntent(surveyPendingIntent)
					.SetAutoCancel(true).SetPriority(NotificationCompat.PriorityMax);

					var surveyNotificationManager = NotificationManagerCompat.From(this);
					surveyNotificationManager.Notify(NotificationEvent.SURVEY_NOTIFICATION_ID, surveyNotificationBuilder.Build());
				}
				else
				{
					// Any other object type goes to the mission channel chosen above, never the
					// critical one.
					var activityPendingIntent = global::Android.App.PendingIntent.GetActivity(this, NotificationEvent.MISSIONS_NOTIFICATION_ID, intent, pendingIntentFlags);

					var activityNotificationBuilder = new NotificationCompat.Builder(this, notificationChannelID)
					.SetContentTitle(messageTitle).SetSmallIcon(Resource.Drawable.notification_icon).SetContentText(messageBody)
					.SetChannelId(notificationChannelID).SetContentIntent(activityPendingIntent)
					.SetAutoCancel(true).SetPriority(NotificationCompat.PriorityMax);

					var activityNotificationManager = NotificationManagerCompat.From(this);
					activityNotificationManager.Notify(NotificationEvent.MISSIONS_NOTIFICATION_ID, activityNotificationBuilder.Build());
				}
				
				// Restore the original ringer mode and volume after the sound file has played
				if (isCritical && notificationManager.IsNotificationPolicyAccessGranted)
				{
					// Restoring runs in the background so this method does not wait while the
					// sound plays.
					_ = Task.Run(async () => {
						var channel = notificationManager.GetNotificationChannel(notificationChannelID);
						var soundUri = channel?.Sound;
						// A missing channel or sound, or a failed duration lookup, falls back to
						// 5000 ms.
						int soundDuration = getSoundFileDuration(soundUri);
						// Delay for the duration of the sound file plus milliseconds additional
						await Task.Delay(soundDuration + 2000);
						lock (raisedLock)
						{
							if (--raisedNotifications == 0)
							{
								audioManager.RingerMode = savedRingMode;
								audioManager.SetStreamVolume(global::Android.Media.Stream.Notification, savedNotificationVolume, 0);
							}
						}
					});
				}
			}
			catch (Exception e)
			{
				await App.LogException(e, "Error!", "Problem receiving notification", "OK");
			}
		}

		// Returns the sound length in milliseconds, or 5000 when the file or its metadata can't be
		// read.
		private int getSoundFileDuration(global::Android.Net.Uri soundfileUri) {
			// Initialize default value in case of failure
			int soundDuration = 5000;
			global::Android.Media.MediaMetadataRetriever retriever = null;

			try
			{
				// Create a MediaMetadataRetriever
				retriever = new global::Android.Media.MediaMetadataRetriever();

				// Set the data source to the sound file
				retriever.SetDataSource(this, soundfileUri);

				// Get the sound file duration metadata
				string durationStr = retriever.ExtractMetadata(global::Android.Media.MetadataKey.Duration);

				// Parse the duration string to an integer (in milliseconds)
				soundDuration = Convert.ToInt32(durationStr);
			}
			catch (Exception) {
				// Just use default duration from above
			}
			finally
			{
				retriever?.Release();
			}

			return soundDuration;
		}
	}
