/*
 * One named configuration value, stored as a string and tied to an organization by its id.
 */
namespace ActDataModels.Models
{
    public class ConfigDto
    {
        public int Id { get; set; }
        public int OrganizationId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
