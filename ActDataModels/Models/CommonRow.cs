/*
 * Holds the audit fields for creation and last change. EntityBase and GroupDto inherit from it, so
 * those rows carry these fields.
 */
namespace ActDataModels.Models;

public class CommonRow
{
    public DateTime? RowLastModified { get; set; }

    public string? RowLastModifiedBy { get; set; }

    public DateTime? RowCreated { get; set; }

    public string? RowCreatedBy { get; set; }
}
