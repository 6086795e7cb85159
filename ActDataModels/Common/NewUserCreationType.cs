/*
 * Says whether a new user is created, invited, or both, numbered 0 to 2; UserDto.CreationType
 * holds this value.
 */
namespace ActDataModels.Common
{
    public enum NewUserCreationType
    {
        Create = 0,
        Invite = 1,
        CreateAndInvite = 2
    }
}
