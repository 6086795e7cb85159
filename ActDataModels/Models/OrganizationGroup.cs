/*
 * Joins an organization to a group by id and also stores the group's integration id and
 * integration name on the link itself.
 */
namespace ActDataModels.Models;

public class OrganizationGroup
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    public int GroupId { get; set; }
    public string? ProGroupRid { get; set; }
    public virtual Organization? Organization { get; set; }
    public virtual Group? Group { get; set; }
    public string? IntegrationName { get; set; }
}
