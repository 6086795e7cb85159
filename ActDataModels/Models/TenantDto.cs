/*
 * Holds a tenant id and an optional issuer value, plus a ConcurrencyStamp drawn as a fresh random
 * GUID for each instance.
 */
namespace ActDataModels.Models
{
    public record TenantDto
    {
        public int Id { get; set; }
        public string? IssuerValue { get; set; }
        public string ConcurrencyStamp { get; set; } = Guid.NewGuid().ToString();
    }
}
