/*
 * Joins one group to one mission by the two foreign keys, with optional navigation to each.
 */
namespace ActDataModels.Models;

public class GroupMission
{
    public int Id { get; set; }
    public int GroupId { get; set; }
    public int MissionId { get; set; }

    public virtual Mission? Mission { get; set; }
    public virtual Group? Group { get; set; }
}
