/*
 * Holds optional selected and not-selected texts for one survey question, referenced by its id,
 * with a get-only navigation back to the question.
 */
namespace ActDataModels.Models
{
    public class SurveyWorkCallAdditionalInformation
    {
        public int Id { get; set; }
        public int SurveyQuestionId { get; set; }
        public string? SelectedText { get; set; }
        public string? NotSelectedText { get; set; }
        public virtual SurveyQuestion SurveyQuestion { get; }
    }
}
