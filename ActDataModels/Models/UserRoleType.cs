/*
 * Lists two role kinds, numbered 0 and 1, used by SurveyRecipient.UserRoleType.
 */
namespace ActDataModels.Models
{
    public enum UserRoleType
    {
        Staff = 0,
        VPK = 1
    }
}
