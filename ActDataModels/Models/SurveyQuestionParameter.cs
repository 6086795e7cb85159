/*
 * Extends the shared question fields with a flat array of organization ids, answer strings that
 * start as an empty list, and an optional group id.
 */
using ActDataModels.Models;
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public record SurveyQuestionParameter : SurveyQuestionDtoBase
    {
        public int[] OrganizationIds { get; set; }
        public ICollection<string>? Answers { get; set; } = new List<string>();
        public Int32? GroupId { get; set; }
    }
}
