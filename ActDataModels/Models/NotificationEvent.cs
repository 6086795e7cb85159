/*
 * Builds a push message payload shaped for the target OS. The constructors choose between
 * notification and data sections: iOS and unknown OS values get both, Android gets only data.
 * SetNotification and SetData JavaScript-encode every string before storing it, so quotes and
 * backslashes arrive escaped. Static values name the mission and survey channels, and ToString
 * picks the readable text. Priority and time to live start with fixed string values.
 */
using System.Web;

namespace ActDataModels.Models;

public class NotificationEvent
{
    public const string OBJECT_TYPE_MISSION = "Mission";
    public const string OBJECT_TYPE_SURVEY = "Survey";
    public const string NOTIFICATION_ACCEPT_ACTION = "ACCEPT_ACTION";
    public const string NOTIFICATION_DECLINE_ACTION = "DECLINE_ACTION";

    /// <summary>
    /// These static fields are public and not readonly, so any code can reassign them for the whole
    /// process.
    /// </summary>
    public static string MISSIONS_NOTIFICATION_CHANNEL_ID = "1001";
    public static string CRITICALMISSIONS_NOTIFICATION_CHANNEL_ID = "2001";
    public static int MISSIONS_NOTIFICATION_ID = 2;
    public static string MISSIONS_NOTIFICATION_CHANNEL_NAME = "Hälytykset";
    public static string CRITICALMISSIONS_NOTIFICATION_CHANNEL_NAME = "Kriittiset hälytykset";

    public static string SURVEY_NOTIFICATION_CHANNEL_ID = "1002";
    public static string CRITICALSURVEY_NOTIFICATION_CHANNEL_ID = "2002";
    public static int SURVEY_NOTIFICATION_ID = 3;
    public static string SURVEY_NOTIFICATION_CHANNEL_NAME = "Kyselyt";
    public static string CRITICALSURVEY_NOTIFICATION_CHANNEL_NAME = "Kriittiset kyselyt";

    public Notification? notification { get; set; }
    public Data? data { get; set; }
    public string priority { get; set; } = "high";
    public string time_to_live { get; set; } = "14400";
    /// <summary>
    /// Starts false; only the second constructor overwrites it, possibly with null.
    /// </summary>
    public bool? IsCritical { get; set; } = false;

    /// <summary>
    /// Comparison uses case-sensitive Equals, so "ios" falls through to the last branch and gets
    /// both sections. A null clientOS throws NullReferenceException. This overload always sends
    /// is_critical as "false" and leaves IsCritical at its initial false.
    /// </summary>
    public NotificationEvent(string MessageType, string title, string message, string clientOS, string badge = "1", string sound = "default")
    {
        if (clientOS.Equals(DeviceRegistrationDto.CLIENT_OS_IOS))
        {
            SetNotification(MessageType, title, message, badge, sound);
            SetData(MessageType, title, message, "false");
        }
        else if (clientOS.Equals(DeviceRegistrationDto.CLIENT_OS_ANDROID))
        {
            // Android gets only the data section, so no notification title, body, badge or sound
            // is set.
            SetData(MessageType, title, message, "false");
        }
        else
        {
            SetNotification(MessageType, title, message, badge, sound);
            SetData(MessageType, title, message, "false");
        }
    }

    /// <summary>
    /// This overload sends the flag as bool.ToString text, so null or false gives "False" and true
    /// gives "True". It then stores the nullable flag unchanged.
    /// </summary>
    public NotificationEvent(string MessageType, string title, string message, string clientOS, bool? IsCritical, string badge = "1", string sound = "default")
    {
        if (clientOS.Equals(DeviceRegistrationDto.CLIENT_OS_IOS))
        {
            SetNotification(MessageType, title, message, badge, sound);
            SetData(MessageType, title, message, IsCritical.GetValueOrDefault(false).ToString());
        }
        else if (clientOS.Equals(DeviceRegistrationDto.CLIENT_OS_ANDROID))
        {
            SetData(MessageType, title, message, IsCritical.GetValueOrDefault(false).ToString());
        }
        else
        {
            SetNotification(MessageType, title, message, badge, sound);
            SetData(MessageType, title, message, IsCritical.GetValueOrDefault(false).ToString());
        }

        this.IsCritical = IsCritical;
    }

    /// <summary>
    /// Replaces any earlier data section. Each value is JavaScript-string-encoded: a title of Fire
    /// "A" is stored as Fire \"A\".
    /// </summary>
    internal void SetData(string MessageType, string title, string message, string is_critical = "false")
    {
        data = new()
        {
            title = HttpUtility.JavaScriptStringEncode(title),
            message = HttpUtility.JavaScriptStringEncode(message),
            object_type = HttpUtility.JavaScriptStringEncode(MessageType),
            is_critical = HttpUtility.JavaScriptStringEncode(is_critical)
        };
    }

    /// <summary>
    /// Replaces any earlier notification section. The message type goes into click_action, and all
    /// five values are JavaScript-string-encoded.
    /// </summary>
    internal void SetNotification(string messageType, string title, string message, string badge, string sound)
    {
        notification = new()
        {
            title = HttpUtility.JavaScriptStringEncode(title),
            body = HttpUtility.JavaScriptStringEncode(message),
            badge = HttpUtility.JavaScriptStringEncode(badge),
            sound = HttpUtility.JavaScriptStringEncode(sound),
            click_action = HttpUtility.JavaScriptStringEncode(messageType),
        };
    }

    /// <summary>
    /// Returns the notification body when a notification section exists, otherwise the data
    /// message. It returns null only when neither section was set, so Android events yield the data
    /// message.
    /// </summary>
    public override string? ToString()
    {
        if (notification != null)
            return notification.body;
        if (data != null)
            return data.message;
        return null;
    }
}
