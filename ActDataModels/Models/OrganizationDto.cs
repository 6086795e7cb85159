/*
 * Organization carrier holding only a numeric id and an optional name.
 */
namespace ActDataModels.Models
{
    public class OrganizationDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}
