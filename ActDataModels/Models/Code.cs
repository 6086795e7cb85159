/*
 * Extends the base code record with links to its type, its organization and the skills that use
 * it. The skill collection carries System.Text.Json's JsonIgnore, so that serializer leaves it
 * out.
 */
using System.Text.Json.Serialization;

namespace ActDataModels.Models;

public class Code : CodeDto
{
    public virtual CodeType CodeType { set; get; }
    public Organization Organization { get; }

    [JsonIgnore]
    public virtual ICollection<Skill> Skills { get; }
}
