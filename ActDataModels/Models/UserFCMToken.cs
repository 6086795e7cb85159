/*
 * Holds one registration token for a user, with its update time, sign-in state, client OS and
 * device info. It also has optional role and entity links and optional sound names for missions
 * and surveys.
 */
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public class UserFCMToken
    {
        public long Id { get; set; }
        public int UserId { get; set; }
        public string RegistrationToken { get; set; }
        public DateTime TokenUpdateTime { get; set; }
        /// <summary>
        /// New rows start as signed in unless this is set otherwise.
        /// </summary>
        public bool IsSignedIn { get; set; } = true;
        public string ClientOS { get; set; }
        public string DeviceInfo { get; set; }
        public int? RoleID { get; set; }
        public int? EntityID { get; set; }
        public string? NotificationSoundForMissions { get; set; }
        public string? NotificationSoundForSurveys { get; set; }
        public virtual User User { get; set; }
        public virtual Role Role { get; set; }
        public virtual Entity Entity { get; set; }
    }
}
