/*
 * Defines groups, whose type is one of two string values: stations or survey groups. Persisted
 * groups get empty, get-only collections for enrollments, entities, organizations, missions, users
 * and survey question groups.
 */
namespace ActDataModels.Models;

public class GroupDto : CommonRow
{
    public const string GROUPTYPE_STATION = "Asema";
    public const string GROUPTYPE_SURVEYGROUP = "Kyselyryhmä";

    /// <summary>
    /// GROUPTYPES repeats the two constant values above in the same order.
    /// </summary>
    public static string[] GROUPTYPES = { "Asema", "Kyselyryhmä" };

    public int Id { get; set; }
    /// <summary>
    /// A new group counts as a station unless its type is set otherwise.
    /// </summary>
    public string GroupType { get; set; } = GROUPTYPE_STATION;
    public string ProGroupRid { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string CoordinateType { get; set; } = string.Empty;
    /// <summary>
    /// Coordinates start at 0, not null, so a group without a position reports 0,0.
    /// </summary>
    public double? Latitude { get; set; } = 0;
    public double? Longitude { get; set; } = 0;
    public string IntegrationName { get; set; }
}

public class Group : GroupDto
{
    public virtual List<Enrollment> Enrollments { get; } = new();
    public virtual List<Entity> Entities { get; } = new();
    public virtual List<OrganizationGroup> OrganizationGroups { get; } = new();
    public virtual List<GroupMission> GroupMissions { get; } = new();
    public virtual List<UserGroup> UserGroups { get; } = new();
    public virtual ICollection<GroupSurveyQuestionGroup> GroupSurveyQuestionGroups { get; } = new List<GroupSurveyQuestionGroup>();

}
