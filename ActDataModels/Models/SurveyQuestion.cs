/*
 * Adds database navigations to SurveyQuestionDto: targeted crew members, answers, question groups
 * and organizations, each starting as an empty list.
 */
using ActDataModels.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public record SurveyQuestion : SurveyQuestionDto
    {
       
        /// <summary>
        /// Not mapped to the database, so this holds a single answer that is attached in memory
        /// only.
        /// </summary>
        [NotMapped]
        public SurveyAnswer? MyAnswer { get; set; }
        public virtual ICollection<SurveyCrewMember> SurveyCrewMembers { get; set; } = new List<SurveyCrewMember>();
        public virtual ICollection<SurveyAnswer> Answers { get; set; } = new List<SurveyAnswer>();
        public virtual ICollection<SurveyQuestionGroup> SurveyQuestionGroups { get; set; } = new List<SurveyQuestionGroup>();
        /// <summary>
        /// This collection is get-only, so its list can be filled but never replaced.
        /// </summary>
        public virtual ICollection<SurveyQuestionOrganization> SurveyQuestionOrganizations { get; } = new List<SurveyQuestionOrganization>();

        /// <summary>
        /// Not mapped, so these answer counts exist only in memory; the list starts empty but can
        /// be set to null.
        /// </summary>
        [NotMapped]
        public virtual List<SurveyAnswerNumbersDto>? AnswerNumbers { get; set; } = new List<SurveyAnswerNumbersDto>();

    }
}
