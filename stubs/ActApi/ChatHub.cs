// Stands in for QualaRen's SignalR hub (/Chat): clients join the groups of their stations, units
// and organisations, and the API pushes ReceiveMessage(name, message) to those groups.
using Microsoft.AspNetCore.SignalR;

namespace ActApi;

public class ChatHub(Store store) : Hub
{
    SeedUser User => store.User(Context.User?.Identity?.Name);

    public static string StationGroup(int id) => $"station-{id}";
    public static string UnitGroup(int id) => $"unit-{id}";
    public static string OrganizationGroup(int id) => $"org-{id}";

    /// <summary>
    /// Joins the caller's stations and, for surveys, its organisations.
    /// </summary>
    public async Task AddToGroup()
    {
        foreach (int id in User.StationIds)
            await Groups.AddToGroupAsync(Context.ConnectionId, StationGroup(id));
        foreach (int id in User.OrganizationIds)
            await Groups.AddToGroupAsync(Context.ConnectionId, OrganizationGroup(id));
    }

    public Task AddToUnitGroups(int unitId) => Groups.AddToGroupAsync(Context.ConnectionId, UnitGroup(unitId));

    public async Task RemoveFromGroup()
    {
        foreach (int id in User.StationIds)
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, StationGroup(id));
        foreach (var entity in store.Seed.Entities)
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, UnitGroup(entity.Id));
    }

    public async Task RemoveFromSurveyGroups()
    {
        foreach (int id in User.OrganizationIds)
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, OrganizationGroup(id));
    }
}
