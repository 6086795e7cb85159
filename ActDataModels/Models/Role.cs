/*
 * Defines a role as id and name, and links it to users. JsonIgnore keeps that link out of
 * System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace ActDataModels.Models;

public class RoleDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class Role : RoleDto
{
    [JsonIgnore]
    public virtual ICollection<UserRole> UserRoles { get; set; }
}
