/*
 * Gives an organization its collections of enrollments, missions, groups, configs, codes, users,
 * survey questions and mission codes, each starting empty. All but OrganizationMissionCodes are
 * get-only, so they are changed in place rather than replaced.
 */
namespace ActDataModels.Models;

public class Organization : OrganizationDto
{
    public virtual ICollection<Enrollment> Enrollments { get; } = new List<Enrollment>();
    public virtual ICollection<Mission> Missions { get; } = new List<Mission>();
    public virtual ICollection<OrganizationGroup> OrganizationGroups { get; } = new List<OrganizationGroup>();
    public virtual ICollection<Config> Configs { get; } = new List<Config>();
    public virtual ICollection<Code> Codes { get; } = new List<Code>();
    public virtual ICollection<UserOrganization> UserOrganizations { get; } = new List<UserOrganization>();
    public virtual ICollection<OrganizationSurveyQuestionOrganization> OrganizationSurveyQuestionOrganizations { get; } = new List<OrganizationSurveyQuestionOrganization>();
    public virtual ICollection<OrganizationMissionCode> OrganizationMissionCodes { get; set; } = new List<OrganizationMissionCode>();
}
