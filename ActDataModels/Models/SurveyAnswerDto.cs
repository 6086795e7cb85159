/*
 * Carries one answer text for a survey question, linked by the answerer's id and the question's
 * id. Its send time passes through ToKindUtc on both set and get. SurveyQuestionDto also builds
 * these objects to represent its answer options.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public record SurveyAnswerDto
    {
        public int Id { get; set; }
        public int AnswererCrewMemberId { get; set; }
        public int QuestionId { get; set; }
        public string? Answer { get; set; }
        /// <summary>
        /// This flag is neither mapped to a column nor written to JSON, so its value exists only in
        /// memory.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool IsSelected { get; set; }
        private DateTime _answerSendedUtc;
        public DateTime AnswerSendedUtc
        {
            get
            {
                return _answerSendedUtc.ToKindUtc();
            }
            set
            {
                _answerSendedUtc = value.ToKindUtc();
            }
        }
    }
}
