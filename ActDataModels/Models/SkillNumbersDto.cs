/*
 * Pairs a skill id and a skill name with an integer Count.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public record SkillNumbersDto
    {
        public int Id { get; set; }
        public string Skillname { get; set; }
        public int Count { get; set; }
    }
}
