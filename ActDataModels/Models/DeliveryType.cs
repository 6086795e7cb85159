/*
 * Lists the four delivery channels a survey question can name in
 * SurveyQuestionDtoBase.DeliveryTypes, numbered 0 to 3.
 */
namespace ActDataModels.Models
{
    public enum DeliveryType
    {
        Mobile = 0,
        Email = 1,
        Virve = 2,
        SMS = 3
    }
}
