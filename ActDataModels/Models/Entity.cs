/*
 * Builds the entity model in layers. CommonRow adds audit fields; EntityBase adds id, position
 * time and coordinates; EntityDto adds organization, naming, integration ids and position details;
 * Entity adds station, organization and mission links. Most position values start at 0 rather than
 * null. PosTime and PosUpdated start null.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models;

public class EntityDto : EntityBase
{
    public int OrganizationId { get; set; }
    public string? Name { get; set; }
    public int? GroupId { get; set; }
    public string? Description { get; set; }
    public string? Type { get; set; }
    public string? ProEntityRid { get; set; }
    public string? ProGroupRid { get; set; }
    /// <summary>
    /// A new entity reports height, speed, heading, satellites, quality, accuracy and reason as 0
    /// until set, so 0 cannot be told apart from a value that was never reported.
    /// </summary>
    public int? PosHeight { get; set; } = 0;
    public int? PosSpeed { get; set; } = 0;
    public double? PosHeading { get; set; } = 0;
    public int? PosSats { get; set; } = 0;
    public int? PosQuality { get; set; } = 0;
    public int? PosAccuracy { get; set; } = 0;
    public int? PosReason { get; set; } = 0;
    public DateTime? PosUpdated { get; set; }
    public string? IntegrationName { get; set; }
}

public class EntityBase : CommonRow
{
    public int Id { get; set; }
    public DateTime? PosTime { get; set; }
    public double? PosLat { get; set; } = 0;
    public double? PosLon { get; set; } = 0;
}

public class Entity : EntityDto
{
    /// <summary>
    /// The station is typed Group, so the group's own type string decides whether it is a station.
    /// </summary>
    public virtual Group? Station { set; get; }
    public virtual Organization? Organization { set; get; }
    public virtual ICollection<MissionEntity> MissionEntities { get; } = new List<MissionEntity>();
}
