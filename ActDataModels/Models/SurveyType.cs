/*
 * Lists three survey kinds, numbered explicitly 0 to 2, used by SurveyQuestionDtoBase.Type.
 */
namespace ActDataModels.Models
{
    public enum SurveyType
    {
        Bulletin = 0,
        Inquiry = 1,
        WorkCall = 2
    }
}
