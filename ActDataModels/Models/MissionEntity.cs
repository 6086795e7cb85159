/*
 * Joins one mission to one entity by the two foreign keys, with optional navigation to each.
 */
namespace ActDataModels.Models;

public class MissionEntity
{
    public int Id { get; set; }
    public int MissionId { get; set; }
    public int EntityId { get; set; }

    public virtual Mission? Mission { get; set; }
    public virtual Entity? Entity { get; set; }
}
