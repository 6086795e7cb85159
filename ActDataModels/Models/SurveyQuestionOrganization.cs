using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    /// <summary>
    /// Links a survey question to organizations through two levels. Each SurveyQuestionOrganization
    /// belongs to one question, and each OrganizationSurveyQuestionOrganization row pairs it with
    /// one Organization by id.
    /// </summary>
    public class SurveyQuestionOrganization
    {
        public int Id { get; set; }
        public int SurveyQuestionId { get; set; }

        public virtual SurveyQuestion SurveyQuestion { get; }
        /// <summary>
        /// This get-only list starts empty; add rows to it, because no new list can be assigned.
        /// </summary>
        public virtual List<OrganizationSurveyQuestionOrganization> OrganizationSurveyQuestionOrganizations { get; } = new List<OrganizationSurveyQuestionOrganization>();
    }

    public class OrganizationSurveyQuestionOrganization
    {
        public int Id { get; set; }
        public int OrganizationId { get; set; }
        public int SurveyQuestionOrganizationId { get; set; }

        public virtual Organization Organization { get; }
        public virtual SurveyQuestionOrganization SurveyQuestionOrganization { get; }

    }
}
