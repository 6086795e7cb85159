/*
 * Extends TenantDto with a Created time that is set to the current UTC time at construction.
 */
namespace ActDataModels.Models
{
    public record Tenant : TenantDto
    {
        public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    }
}
