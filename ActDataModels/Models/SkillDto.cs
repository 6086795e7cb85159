/*
 * Links a code to a crew member by their ids, with an optional ValidUntil time.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public record SkillDto
    {
        public int Id { get; set; }
        public int CodeId { get; set; }
        public int CrewMemberId { get; set; }
        public DateTime? ValidUntil { get; set; }
    }
}
