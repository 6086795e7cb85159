/*
 * Defines enrollment data: a base with status and UTC-normalized times, and a persisted form
 * adding crew member, organization, group and skill links. Every time property normalizes in both
 * its setter and its getter. A value given as Unspecified is therefore stored and returned labeled
 * UTC.
 */
namespace ActDataModels.Models;

public class EnrollmentDto
{
    /// <summary>
    /// These status values sit beside the free-form Status and StatusConst strings; nothing in this
    /// class checks that a status is one of them.
    /// </summary>
    public const string STATUS_ONTHEWAY = "ONTHEWAY";
    public const string STATUS_REJECTED = "REJECTED";
    public const string STATUS_UNAVAILABLE = "UNAVAILABLE";

    private DateTime? _EstimatedArriveTime;
    private DateTime? _ClientSendTime;

    public int Id { get; set; }
    public int? GroupId { get; set; }
    public DateTime? EstimatedArriveTime
    {
        get => DateTimeExtensions.ToKindUtc(_EstimatedArriveTime);
        // The setter normalizes before storing, so the private field never holds a Local or
        // Unspecified value.
        set => _EstimatedArriveTime = DateTimeExtensions.ToKindUtc(value);
    }
    public DateTime? ClientSendTime
    {
        get => DateTimeExtensions.ToKindUtc(_ClientSendTime);
        set => _ClientSendTime = DateTimeExtensions.ToKindUtc(value);
    }
    public string? Status { get; set; }
    public string? StatusConst { get; set; }
}

public class Enrollment : EnrollmentDto
{
    public int? OrganizationId { get; set; }
    public int CrewMemberId { get; set; }
    private DateTime? _ServerReceivedTime;
    /// <summary>
    /// Server receive time is kept next to ClientSendTime, so both clocks of one enrollment can be
    /// compared in UTC.
    /// </summary>
    public DateTime? ServerReceivedTime
    {
        get => DateTimeExtensions.ToKindUtc(_ServerReceivedTime);
        set => _ServerReceivedTime = DateTimeExtensions.ToKindUtc(value);
    }

    public virtual ICollection<Skill>? Skills { get; set; }
    public virtual CrewMember? CrewMember { get; set; }
    public virtual Organization? Organization { get; set; }

    public virtual Group? Group { get; set; }
}
