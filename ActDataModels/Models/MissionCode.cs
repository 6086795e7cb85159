/*
 * Holds a code with three text columns and links it to organizations through
 * OrganizationMissionCode records; that list starts empty.
 */
namespace ActDataModels.Models
{
    public class MissionCode
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Fi { get; set; }
        public string? Sv { get; set; }
        public string? En { get; set; }
        public virtual ICollection<OrganizationMissionCode> OrganizationMissionCodes { get; } = new List<OrganizationMissionCode>();
    }
}
