/*
 * A join row that pairs one user with one crew member by id, with navigations to both and optional
 * ProTerminalRid and integration name strings.
 */
using ActDataModels.Models;
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public class UserCrewMember
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int CrewMemberId { get; set; }
        public string? ProTerminalRid { get; set; }
        public virtual User User { get; set; }
        public virtual CrewMember CrewMember { get; set; }
        public string? IntegrationName { get; set; }
    }
}
