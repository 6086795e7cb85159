namespace ActDataModels.Models
{
    /// <summary>
    /// Tells whether an attachment belongs to the question itself or to selected or not-selected
    /// additional info.
    /// </summary>
    public enum SurveyAttachmentType
    {
        Question = 0,
        AdditionalInfoSelected = 1,
        AdditionalInfoNotSelected = 2
    }
}
