namespace ActDataModels.Models;

/// <summary>
/// Stored row shapes that the entity classes of this library derive from.
/// </summary>
public class CodeDto
{
    public int Id { get; set; }
    /// <summary>
    /// Display text of the code, e.g. a skill's short name.
    /// </summary>
    public string? Name { get; set; }
}

public class CodeTypeDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

public class ConfigDto
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
}

public class CrewMemberDto
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }
    public string? Name { get; set; }
}

public class OrganizationDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Address of a reverse search hit.
/// </summary>
public class AddressDto
{
    public string? StreetNameAndNumber { get; set; }
    public string? StreetName { get; set; }
    public string? Municipality { get; set; }
}

public class Route
{
    public Summary? Summary { get; set; }
}

/// <summary>
/// Travel summary of a route or leg; the duration is sent as "hh:mm:ss".
/// </summary>
public class Summary
{
    public TimeSpan? TravelTimeDuration { get; set; }
}

/// <summary>
/// Push notification block (shown by the phone's system).
/// </summary>
public class Notification
{
    public string? title { get; set; }
    public string? body { get; set; }
    public string? badge { get; set; }
    public string? sound { get; set; }
    public string? click_action { get; set; }
}

/// <summary>
/// Push data block (read by the app).
/// </summary>
public class Data
{
    public string? title { get; set; }
    public string? message { get; set; }
    public string? object_type { get; set; }
    public string? is_critical { get; set; }
}
