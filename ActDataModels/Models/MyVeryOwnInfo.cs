/*
 * Bundles the current user with the organization, group, station and crew member ids tied to that
 * user; every member may be null.
 */
namespace ActDataModels.Models
{
    [Serializable]
    public class MyVeryOwnInfo
    {
        public User? user { get; set; }
        public List<int>? organizationId { get; set; }
        public List<int>? groupIds { get; set; }
        public List<int>? stationIds { get; set; }
        public List<int>? crewMemberId { get; set; }
    }
}
