/*
 * A join row that pairs a user and an organization by id, with navigations to both and optional
 * ProTerminalRid and integration name strings.
 */
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public class UserOrganization
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrganizationId { get; set; }
        public virtual User User { get; set; }
        public virtual Organization Organization { get; set; }
        public string? ProTerminalRid { get; set; }
        public string? IntegrationName { get; set; }

    }
}
