/*
 * Plain data carrier for a code type: a numeric id and an optional name.
 */
namespace ActDataModels.Models
{
    public class CodeTypeDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}
