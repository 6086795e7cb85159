/*
 * Listens for the system's incoming-SMS broadcast on Android and writes each received message's
 * body and both sender addresses to the console, prefixed with a fixed tag. Android calls
 * OnReceive once per broadcast, and no state is kept between calls.
 */
using Android.App;
using Android.Content;
using Android.Provider;

namespace QualaRen.Services
{
    /// <summary>
    /// SmsBroadcastReceiver
    /// </summary>
    [BroadcastReceiver(Enabled = true, Exported = true)]
    [IntentFilter(new string[] { "android.provider.Telephony.SMS_RECEIVED" })]
    public class SmsReceiver : BroadcastReceiver
    {
        private const string TAG = "AA:SmsReceiver";

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action.Equals("android.provider.Telephony.SMS_RECEIVED"))
            {
                // Read the SMS message.
                var msgs = Telephony.Sms.Intents.GetMessagesFromIntent(intent);
                // One broadcast can carry several message parts, so GetMessagesFromIntent can
                // return more than one message, and each is logged separately.
                foreach (var msg in msgs)
                {
                    Console.WriteLine(TAG + " MessageBody " + msg.MessageBody);
                    Console.WriteLine(TAG + " DisplayOriginatingAddress " + msg.DisplayOriginatingAddress);
                    Console.WriteLine(TAG + " OriginatingAddress " + msg.OriginatingAddress);
                }
            }
        }
    }
}
