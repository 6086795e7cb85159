/*
 * Holds the survey question fields shared by SurveyQuestionDto and SurveyQuestionParameter. These
 * cover text, attachments, validity window, type, delivery channels, recipients, quantity answers,
 * work-call extra information and flags. Both validity bounds pass through ToKindUtc on set and
 * get.
 */
using ActDataModels.Models;

namespace ActDataModels.Models
{
    public record SurveyQuestionDtoBase
    {
        /// <summary>
        /// Starts as an empty list rather than null, so it can be passed straight to
        /// SurveyAttachmentComparer.
        /// </summary>
        public ICollection<SurveyAttachment> Attachments { get; set; } = new List<SurveyAttachment>();
        public string? Question { get; set; }
        public string? Title { get; set; }
        public string? Comment { get; set; }
        /// <summary>
        /// Both validity bounds are optional, and either one can stay unset on its own.
        /// </summary>
        private DateTime? _questionValidUntilUtc;
        public DateTime? QuestionValidUntilUtc {
            get
            {
                return _questionValidUntilUtc.ToKindUtc();
            }
            set
            {
                _questionValidUntilUtc = value.ToKindUtc();
            }
        }
        private DateTime? _questionValidFromUtc;
        public DateTime? QuestionValidFromUtc {
            get
            {
                return _questionValidFromUtc.ToKindUtc();
            }
            set
            {
                _questionValidFromUtc = value.ToKindUtc();
            }
        }
        public SurveyType? Type { get; set; }
        /// <summary>
        /// These nullable flags keep null apart from false, so readers have to handle three states.
        /// </summary>
        public bool? Critical { get; set; }
        public List<DeliveryType>? DeliveryTypes { get; set; }
        public bool? Template { get; set; }
        public ICollection<SurveyRecipient>? Recipients { get; set; }
        public ICollection<QuantityAnswer>? QuantityAnswers { get; set; }
        public virtual SurveyWorkCallAdditionalInformation? SurveyWorkCallAdditionalInformation { get; set; }
        public bool? Sent { get; set; }
        public CreationApp? CreationApp { get; set; }


    }
}
