/*
 * Holds a user's id, names, contact fields, active flag, creation source and creation type, plus a
 * random ConcurrencyStamp for each instance. It also builds a per-user tag for notifications.
 */
using ActDataModels.Common;
using System.ComponentModel.DataAnnotations.Schema;


namespace ActDataModels.Models
{
    public class UserDto : CommonRow
    {
        public int Id { get; set; }
        public string? DisplayName { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? UserPrincipalName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public string? ProTerminalRid { get; set; }
        public string? IntegrationName { get; set; }
        public bool Active { get; set; }
        public string? CreatedFrom { get; set; }

        public NewUserCreationType CreationType { get; set; }
        public string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Builds "&lt;Id&gt;_&lt;first space-separated word of DisplayName&gt;". Example: Id 7
        /// with "Night Crew" gives "7_Night", and a null or empty name gives "7_NameNullOrEmpty". A
        /// name that begins with a space gives "7_".
        /// </summary>
        public string GetPersonalTagForNotification()
        {
            return !string.IsNullOrEmpty(DisplayName) ? Id.ToString() + "_" + DisplayName.Split(' ')[0] : Id.ToString() + "_NameNullOrEmpty";
        }
    }
}
