/*
 * Crew member carrier: its id, the id of its organization and an optional name.
 */
namespace ActDataModels.Models
{
    public class CrewMemberDto
    {
        public int Id { get; set; }
        public int OrganizationId { get; set; }
        public string? Name { get; set; }
    }
}
