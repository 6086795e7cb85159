/*
 * Lists the recipient grouping kinds used by SurveyRecipient.GroupType, numbered 0 to 3.
 */
namespace ActDataModels.Models
{
    public enum SurveyGroupType
    {
        All = 0,
        Station = 1,
        Person = 2,
        QuestionGroup = 3,
    }
}
