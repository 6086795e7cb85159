/*
 * A join row that pairs a user and a group by id, with navigations to both and optional
 * ProGroupRid, ProTerminalRid and integration name strings.
 */
namespace ActDataModels.Models
{
    public class UserGroup
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int GroupId { get; set; }
        public virtual User User { get; set; }
        public virtual Group Group { get; set; }
        public string? ProGroupRid { get; set; }
        public string? ProTerminalRid { get; set; }
        public string? IntegrationName { get; set; }
    }
}
