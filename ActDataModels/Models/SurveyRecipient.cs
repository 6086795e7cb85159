/*
 * Selects survey recipients by group type, an optional role type and optional skill code groups.
 * Each CodeGroup pairs an optional value with a list of codes that starts empty.
 */
using ActDataModels.Models;

namespace ActDataModels.Models
{
    public record SurveyRecipient
    {
        public int Id { get; set; }
        public SurveyGroupType GroupType { get; set; }
        public UserRoleType? UserRoleType { get; set; }
        public ICollection<CodeGroup>? SkillCodes { get; set; }

    }

    public record CodeGroup
    {
        public string? Value { get; set; }
        public ICollection<Code> Codes { get; set; } = new List<Code>();

    }
}
