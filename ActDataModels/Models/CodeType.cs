/*
 * Groups codes under a type, and each type owns a collection of its codes that starts as an empty
 * list.
 */
namespace ActDataModels.Models;

public class CodeType : CodeTypeDto
{
    public virtual ICollection<Code> Codes { get; } = new List<Code>();
}
