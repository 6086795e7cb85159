/*
 * Extends SurveyAnswerDto with navigation links to the answering CrewMember and to the
 * SurveyQuestion it answers.
 */
using ActDataModels.Models;
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public record SurveyAnswer : SurveyAnswerDto
    {
        public virtual CrewMember CrewMember { get; set; }
        public virtual SurveyQuestion SurveyQuestion { get; set; }
    }
}
