/*
 * Carries what a device sends when it registers for notifications: installation id, platform, OS,
 * handle, tags, role, sound choices and unit.
 */
namespace ActDataModels.Models;

public class DeviceRegistrationDto
{
    /// <summary>
    /// NotificationEvent compares clientOS against these two values with case-sensitive Equals, so
    /// "ios" or "Android" match neither.
    /// </summary>
    public const string CLIENT_OS_ANDROID = "ANDROID";
    public const string CLIENT_OS_IOS = "IOS";
    public string? InstallationId { get; set; }
    public string? Platform { get; set; }
    public string? ClientOS { get; set; }
    public string? DeviceInfo { get; set; }
    public string? Handle { get; set; }
    public string[]? Tags { get; set; }
    public string? Role { get; set; }
    public string? NotificationSoundForMissions { get; set; }
    public string? NotificationSoundForSurveys { get; set; }
    public int? UnitID { get; set; }
}
