/*
 * A join row that pairs a user with a role by id; the User navigation is left out of JSON, but
 * Role is not.
 */
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public class UserRole
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int RoleId { get; set; }
        [JsonIgnore]
        public virtual User User { get; set; }
        public virtual Role Role { get; set; }
        public string? ProTerminalRid { get; set; }
        public string? IntegrationName { get; set; }
    }
}
