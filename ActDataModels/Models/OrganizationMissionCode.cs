/*
 * Joins an organization to a mission code by the two foreign keys, with navigation to each.
 */
namespace ActDataModels.Models;

public class OrganizationMissionCode
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    public int MissionCodeId { get; set; }
    public virtual Organization Organization { get; set; }
    public virtual MissionCode MissionCode { get; set; }
}
