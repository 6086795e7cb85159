/*
 * Describes a route directions result as a format version, routes and optimized waypoints, plus a
 * leg type holding a summary and points.
 */
namespace ActDataModels.Models;

public class RouteDirectionsSummaryDto
{
    public string? FormatVersion { get; set; }
    public Route[]? Routes { get; set; }
    public object[]? OptimizedWaypoints { get; set; }
}

public class Leg
{
    public Summary? Summary { get; set; }
    public object[]? Points { get; set; }
}
