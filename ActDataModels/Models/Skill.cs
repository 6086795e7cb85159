/*
 * Extends SkillDto with navigation links to its Code and its CrewMember.
 */
using System.Text.Json.Serialization;

namespace ActDataModels.Models
{
    public record Skill : SkillDto
    {
        public virtual Code Code { get; set; }
        public virtual CrewMember CrewMember { get; set; }
    }
}
