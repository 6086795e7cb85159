/*
 * Holds a count for each answer text of a question. SurveyAnswerNumbersList groups those counts
 * under one QuestionId, and its list starts empty rather than null.
 */
namespace ActDataModels.Models
{
    public class SurveyAnswerNumbersDto
    {
        public int Id { get; set; }
        public int QuestionId { get; set; }
        public string? Answer { get; set; }
        public int Count { get; set; }
    }

    public class SurveyAnswerNumbersList
    {
        public int QuestionId { get; set; }
        public List<SurveyAnswerNumbersDto> surveyAnswerNumbersDtos { get; set; } = new List<SurveyAnswerNumbersDto>();
    }

}
