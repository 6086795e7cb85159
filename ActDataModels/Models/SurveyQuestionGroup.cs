/*
 * Links a survey question to groups through two levels. Each SurveyQuestionGroup belongs to one
 * question, and each GroupSurveyQuestionGroup row pairs it with one Group. The navigations are
 * get-only, so links are set through the id fields.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public class SurveyQuestionGroup
    {
        public int Id { get; set; }
        public int SurveyQuestionId { get; set; }

        public virtual SurveyQuestion SurveyQuestion { get; }
        public virtual List<GroupSurveyQuestionGroup> GroupSurveyQuestionGroups { get; } = new List<GroupSurveyQuestionGroup>();
    }

    public class GroupSurveyQuestionGroup
    {
        public int Id { get; set; }
        public int GroupId { get; set; }
        public int SurveyQuestionGroupId { get; set; }

        public virtual Group Group { get; }
        public virtual SurveyQuestionGroup SurveyQuestionGroup { get; }
    }
}
