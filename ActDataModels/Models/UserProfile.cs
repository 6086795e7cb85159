/*
 * Extends UserProfileDto with a navigation back to its User.
 */
namespace ActDataModels.Models
{
    public record UserProfile : UserProfileDto
    {
        public User User { get; set; }
    }
}
