/*
 * Defines a mission as received: ids, target address, times, codes, coordinates and alarmed units.
 * Mission adds links to entities and groups through the MissionEntity and GroupMission join
 * records. The two time properties normalize to UTC on both set and get. A time set as Unspecified
 * is read back as the same clock value labeled UTC. A Local time is shifted to UTC.
 */
namespace ActDataModels.Models;

public class MissionDto
{
    private DateTime? _time;
    private DateTime? _callStartedTime;

    public int Id { get; set; }
    public string? ProRID { get; set; }
    public string? ProAssignmentID { get; set; }
    public string? TargetName { get; set; }
    public string? TargetAddress { get; set; }
    public string? TargetStreeNumber { get; set; }
    public string? TargetStreetStaircase { get; set; }
    public string? TargetCity { get; set; }
    public string? TargetCityArea { get; set; }
    public string? TargetPostalNumber { get; set; }
    public DateTime? Time
    {
        get => DateTimeExtensions.ToKindUtc(_time);
        set => _time = DateTimeExtensions.ToKindUtc(value);
    }
    public DateTime? CallStartedTime
    {
        get => DateTimeExtensions.ToKindUtc(_callStartedTime);
        set => _callStartedTime = DateTimeExtensions.ToKindUtc(value);
    }
    /// <summary>
    /// Code, MissionCode and MissionCodeText are independent strings here; nothing ties them to a
    /// MissionCode record.
    /// </summary>
    public string? Code { get; set; }
    public string? MissionCode { get; set; }
    public string? MissionCodeText { get; set; }
    public string? MissionLevel { get; set; }
    public string? ExtraInfo { get; set; }
    public string? CoordType { get; set; }
    public double? PosLat { get; set; }
    public double? PosLon { get; set; }
    public string? AlarmedUnits { get; set; }
    /// <summary>
    /// MissionType is nullable, so a mission can exist without a type.
    /// </summary>
    public MissionType? MissionType { get; set; }
    public bool? Sent { get; set; }
}

public class Mission : MissionDto
{
    public virtual ICollection<MissionEntity> MissionEntities { get; } = new List<MissionEntity>();
    public virtual ICollection<GroupMission> GroupMissions { get; } = new List<GroupMission>();
}
