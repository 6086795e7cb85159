/*
 * A per-user profile row, tied to its user by UserId, holding an optional UI language string.
 */
namespace ActDataModels.Models
{
    public record UserProfileDto
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string? UILanguage { get; set; }
    }
}
