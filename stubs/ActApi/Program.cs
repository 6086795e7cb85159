// Stands in for QualaRen's backend (the real one can't be had here): every call the app makes,
// served from an in-memory store seeded from data.json, with changes pushed to the /Chat hub.
using System.Globalization;
using System.Text.Json.Serialization;
using ActApi;
using ActDataModels.Models;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "https://localhost:7138");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
var store = new Store(Path.Combine(AppContext.BaseDirectory, "data.json"));
var tokens = new Tokens(Path.Combine(AppContext.BaseDirectory, "signing.key"));
builder.Services.AddSingleton(store);
var app = builder.Build();
var hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();

app.MapSignIn(store, tokens);
app.MapHub<ChatHub>("/Chat");

Task Push(IEnumerable<string> groups, string name, string message) => hub.Clients.Groups(groups.Distinct().ToList()).SendAsync("ReceiveMessage", name, message);
Task PushObject(IEnumerable<string> groups, object content) => Push(groups, content.GetType().Name, new NameVersionContent(content).ToJson());
IEnumerable<string> StationGroupsOf(int crewMemberId) => store.UserOfCrewMember(crewMemberId)?.StationIds.Select(ChatHub.StationGroup) ?? [];
IEnumerable<string> MissionGroups(SeedMission m) => m.StationIds.Select(ChatHub.StationGroup).Concat(m.EntityIds.Select(ChatHub.UnitGroup));
SeedStation StationSeed(int id) => store.Seed.Stations.FirstOrDefault(s => s.Id == id);

app.MapGet("/Ping", () => Results.Ok());

// ---- user, roles, crew member, config, profile
app.MapGet("/User/MyInfo", (HttpContext c) =>
{
    var u = c.SeedUser();
    lock (store.Lock)
    {
        var user = new User { Id = u.Id, DisplayName = u.DisplayName, UserPrincipalName = u.Username, Email = u.Email, Active = true,
            Profile = store.Profiles.TryGetValue(u.Id, out var p) ? new UserProfile { Id = p.Id, UserId = p.UserId, UILanguage = p.UILanguage } : null };
        return Results.Ok(new MyVeryOwnInfo { user = user, organizationId = u.OrganizationIds, groupIds = u.StationIds, stationIds = u.StationIds, crewMemberId = new() { u.CrewMemberId } });
    }
});
app.MapPost("/User/logout", (HttpContext c) => { store.Log("logout", c.SeedUser().Username); return Results.Ok(); });
app.MapGet("/Roles/GetUserRoles", (HttpContext c) => c.SeedUser().Roles);
app.MapGet("/CrewMember/{id:int}", (int id) => { lock (store.Lock) return store.CrewMember(id) is { } cm ? Results.Ok(cm) : Results.NotFound(); });
app.MapGet("/Config/{orgId:int}", (int orgId) => store.Seed.Configs.Select(cf => new ConfigDto { Id = cf.Id, OrganizationId = orgId, Name = cf.Name, Value = cf.Value }));
app.MapPut("/UserProfile", (HttpContext c, UserProfileDto profile) =>
{
    var u = c.SeedUser();
    lock (store.Lock)
    {
        profile.UserId = u.Id;
        if (profile.Id == 0)
            profile.Id = store.Profiles.TryGetValue(u.Id, out var old) ? old.Id : store.NextId();
        store.Profiles[u.Id] = profile;
    }
    store.Log("profile", $"{u.Username} language {profile.UILanguage}");
    return Results.Ok(profile);
});

// ---- stations (groups)
app.MapGet("/Group/{id:int}", (int id) => { lock (store.Lock) return StationSeed(id) is { } s ? Results.Ok(store.Station(s)) : Results.NotFound(); });
app.MapGet("/Group/LargeApp/{id:int}", (int id) => { lock (store.Lock) return StationSeed(id) is { } s ? Results.Ok(store.Station(s)) : Results.NotFound(); });
app.MapGet("/Group/LargeAllApp", (HttpContext c) =>
{
    lock (store.Lock)
        return c.SeedUser().StationIds.Select(StationSeed).Where(s => s != null).Select(store.Station).ToList();
});

// ---- enrollments: one per crew member; an arrival time in the past is refused
IResult? RefusedArrival(EnrollmentDto e) => e.EstimatedArriveTime != null && e.EstimatedArriveTime < DateTime.UtcNow.AddMinutes(-1)
    ? Results.Json(new Dictionary<string, object>
    {
        ["type"] = "https://tools.ietf.org/html/rfc9110#section-15.5.1",
        ["title"] = "One or more validation errors occurred.",
        ["status"] = 400,
        ["errors"] = new Dictionary<string, string[]> { ["enrollment.estimatedarriveTime.errors"] = new[] { "Arvioitu saapumisaika on menneisyydessä." } }
    }, statusCode: 400)
    : null;

async Task<IResult> SaveEnrollment(SeedUser u, EnrollmentDto dto, int? id)
{
    if (RefusedArrival(dto) is { } refused)
        return refused;
    Enrollment row, view;
    lock (store.Lock)
    {
        row = id == null
            ? store.Enrollments.FirstOrDefault(e => e.CrewMemberId == u.CrewMemberId)
            : store.Enrollments.FirstOrDefault(e => e.Id == id && e.CrewMemberId == u.CrewMemberId);
        if (row == null && id != null)
            return Results.NotFound();
        if (row == null)
        {
            row = new Enrollment { Id = store.NextId(), CrewMemberId = u.CrewMemberId, OrganizationId = u.OrganizationIds.FirstOrDefault() };
            store.Enrollments.Add(row);
        }
        row.GroupId = dto.GroupId;
        row.EstimatedArriveTime = dto.EstimatedArriveTime;
        row.ClientSendTime = dto.ClientSendTime;
        row.Status = dto.Status;
        row.StatusConst = dto.StatusConst;
        row.ServerReceivedTime = DateTime.UtcNow;
        view = store.EnrollmentView(row);
    }
    store.Log("enrollment", $"{u.Username} station {dto.GroupId}: {dto.Status} ({dto.StatusConst}) ETA {dto.EstimatedArriveTime:u}");
    await PushObject([ChatHub.StationGroup(row.GroupId ?? 0)], view);
    return Results.Ok(new EnrollmentDto { Id = row.Id, GroupId = row.GroupId, EstimatedArriveTime = row.EstimatedArriveTime, ClientSendTime = row.ClientSendTime, Status = row.Status, StatusConst = row.StatusConst });
}
app.MapPost("/Enrollment", (HttpContext c, EnrollmentDto dto) => SaveEnrollment(c.SeedUser(), dto, null));
app.MapPut("/Enrollment/{id:int}", (HttpContext c, int id, EnrollmentDto dto) => SaveEnrollment(c.SeedUser(), dto, id));
app.MapGet("/Enrollment", (HttpContext c) =>
{
    lock (store.Lock)
    {
        var mine = store.Enrollments.Where(e => e.CrewMemberId == c.SeedUser().CrewMemberId).Select(store.EnrollmentView).ToList();
        return mine.Any() ? Results.Ok(mine) : Results.NotFound();
    }
});

// ---- units (entities)
app.MapGet("/Entity/{id:int}", (int id) => store.Seed.Entities.FirstOrDefault(e => e.Id == id) is { } e ? Results.Ok(e) : Results.NotFound());
app.MapGet("/Entity", (HttpContext c) => store.Seed.Entities.Where(e => c.SeedUser().OrganizationIds.Contains(e.OrganizationId)).ToList());
app.MapPut("/Entity/Location", (Entity sent) =>
{
    lock (store.Lock)
    {
        var entity = store.Seed.Entities.FirstOrDefault(e => e.Id == sent.Id);
        if (entity == null)
            return Results.NotFound();
        (entity.PosLat, entity.PosLon, entity.PosTime, entity.PosHeading, entity.PosAccuracy, entity.PosHeight, entity.PosSpeed) =
            (sent.PosLat, sent.PosLon, sent.PosTime, sent.PosHeading, sent.PosAccuracy, sent.PosHeight, sent.PosSpeed);
    }
    store.Log("location", $"{sent.Name}: {sent.PosLat}, {sent.PosLon}");
    return Results.Ok();
});

// ---- missions (POST and DELETE stand for the alarm centre that feeds missions in)
app.MapGet("/Mission", (HttpContext c) =>
{
    lock (store.Lock)
        return store.Missions.Where(m => m.StationIds.Intersect(c.SeedUser().StationIds).Any()).Select(store.MissionView).ToList();
});
app.MapGet("/Mission/{unitId:int}", (int unitId) =>
{
    lock (store.Lock)
        return store.Missions.Where(m => m.EntityIds.Contains(unitId)).Select(store.MissionView).ToList();
});
app.MapPost("/Mission", async (SeedMission m) =>
{
    Mission view;
    lock (store.Lock)
    {
        m.Id = m.Id == 0 ? store.NextId() : m.Id;
        m.Time ??= DateTime.UtcNow;
        store.Missions.Add(m);
        view = store.MissionView(m);
    }
    store.Log("mission", $"{m.Id} {m.MissionCode} {m.MissionCodeText}");
    await PushObject(MissionGroups(m), view);
    return Results.Ok(view);
});
app.MapDelete("/Mission/{id:int}", async (int id) =>
{
    SeedMission m;
    lock (store.Lock)
    {
        m = store.Missions.FirstOrDefault(x => x.Id == id);
        if (m == null)
            return Results.NotFound();
        store.Missions.Remove(m);
    }
    await Push(MissionGroups(m), "Mission deleted", id.ToString());
    return Results.Ok();
});

// ---- unavailability: stored, and shown on the stations as an UNAVAILABLE enrollment
app.MapGet("/UnavailableSchedule", (HttpContext c) =>
{
    lock (store.Lock)
    {
        var mine = store.Unavailables.Where(u => u.CrewMemberID == c.SeedUser().CrewMemberId).ToList();
        return mine.Any() ? Results.Ok(mine) : Results.NotFound();
    }
});
app.MapPut("/UnavailableSchedule", async (HttpContext c, UnavailableScheduleCrewMemberDto dto) =>
{
    var u = c.SeedUser();
    UnavailableScheduleCrewMemberDto saved;
    Enrollment view;
    lock (store.Lock)
    {
        saved = store.Unavailables.FirstOrDefault(x => x.Id == dto.Id && dto.Id != 0);
        if (saved == null)
        {
            saved = new UnavailableScheduleCrewMemberDto { Id = store.NextId(), ScheduleID = store.NextId() };
            store.Unavailables.Add(saved);
        }
        saved.CrewMemberID = u.CrewMemberId;
        saved.Schedule = new Schedule { Id = saved.ScheduleID, Name = dto.Schedule?.Name, StartTimeUTC = dto.Schedule?.StartTimeUTC ?? DateTime.UtcNow, EndTimeUTC = dto.Schedule?.EndTimeUTC };
        var row = store.Enrollments.FirstOrDefault(e => e.CrewMemberId == u.CrewMemberId);
        if (row == null)
        {
            row = new Enrollment { Id = store.NextId(), CrewMemberId = u.CrewMemberId, OrganizationId = u.OrganizationIds.FirstOrDefault() };
            store.Enrollments.Add(row);
        }
        row.GroupId ??= u.StationIds.FirstOrDefault();
        (row.EstimatedArriveTime, row.Status, row.StatusConst, row.ClientSendTime) = (null, saved.Schedule.Name, EnrollmentDto.STATUS_UNAVAILABLE, DateTime.UtcNow);
        view = store.EnrollmentView(row);
    }
    store.Log("unavailable", $"{u.Username} {saved.Schedule.StartTimeUTC:u} - {saved.Schedule.EndTimeUTC:u}");
    var groups = StationGroupsOf(u.CrewMemberId).ToList();
    await PushObject(groups, new UnavailableScheduleCrewMemberDto { Id = saved.Id, CrewMemberID = saved.CrewMemberID, ScheduleID = saved.ScheduleID, Schedule = Store.CopySchedule(saved.Schedule) });
    await PushObject(groups, view);
    return Results.Ok(saved);
});
app.MapDelete("/UnavailableSchedule/{id:int}", async (HttpContext c, int id) =>
{
    var u = c.SeedUser();
    lock (store.Lock)
    {
        if (store.Unavailables.RemoveAll(x => x.Id == id && x.CrewMemberID == u.CrewMemberId) == 0)
            return Results.NotFound();
        store.Enrollments.RemoveAll(e => e.CrewMemberId == u.CrewMemberId && e.StatusConst == EnrollmentDto.STATUS_UNAVAILABLE);
    }
    store.Log("unavailable", $"{u.Username} removed");
    await Push(StationGroupsOf(u.CrewMemberId), "UnavailableSchedule deleted", id.ToString());
    return Results.Ok();
});

// ---- surveys (POST and DELETE of questions stand for the staff's admin tool)
app.MapGet("/Survey/Questions/All/{orgId:int}", (HttpContext c, int orgId) =>
{
    lock (store.Lock)
    {
        var questions = c.SeedUser().OrganizationIds.Contains(orgId)
            ? store.Questions.Where(q => store.QuestionOrganization[q.Id] == orgId).ToList() : new();
        return questions.Any() ? Results.Ok(questions) : Results.NotFound();
    }
});
app.MapPost("/Survey/Questions", async (HttpContext c, SurveyQuestionDto q) =>
{
    int orgId = c.SeedUser().OrganizationIds.First();
    lock (store.Lock)
    {
        q.Id = store.NextId();
        q.QuestionCreatedUtc = DateTime.UtcNow;
        q.AnswerOptions = q.AnswerOptions;
        store.Questions.Add(q);
        store.QuestionOrganization[q.Id] = orgId;
    }
    await PushObject([ChatHub.OrganizationGroup(orgId)], q);
    return Results.Ok(q);
});
app.MapDelete("/Survey/Questions/{id:int}", async (int id) =>
{
    int orgId;
    lock (store.Lock)
    {
        if (!store.QuestionOrganization.TryGetValue(id, out orgId) || store.Questions.RemoveAll(q => q.Id == id) == 0)
            return Results.NotFound();
        store.Answers.RemoveAll(a => a.QuestionId == id);
    }
    await Push([ChatHub.OrganizationGroup(orgId)], "SurveyQuestion deleted", id.ToString());
    return Results.Ok();
});

async Task<IResult> SaveAnswer(SeedUser u, SurveyAnswerDto answer, int? id)
{
    SurveyAnswerNumbersList numbers;
    lock (store.Lock)
    {
        if (!store.Questions.Any(q => q.Id == answer.QuestionId))
            return Results.NotFound();
        var saved = id == null ? null : store.Answers.FirstOrDefault(a => a.Id == id && a.AnswererCrewMemberId == u.CrewMemberId);
        if (id != null && saved == null)
            return Results.NotFound();
        if (saved == null)
        {
            saved = new SurveyAnswerDto { Id = store.NextId(), QuestionId = answer.QuestionId, AnswererCrewMemberId = u.CrewMemberId };
            store.Answers.Add(saved);
        }
        saved.Answer = answer.Answer;
        saved.AnswerSendedUtc = DateTime.UtcNow;
        answer = saved;
        numbers = new SurveyAnswerNumbersList { QuestionId = answer.QuestionId, surveyAnswerNumbersDtos = store.AnswerNumbers(answer.QuestionId) };
    }
    store.Log("answer", $"{u.Username} question {answer.QuestionId}: {answer.Answer}");
    await PushObject([ChatHub.OrganizationGroup(store.QuestionOrganization[answer.QuestionId])], numbers);
    return id == null ? Results.Ok(answer) : Results.Ok(true);
}
app.MapPost("/Survey/Answer", (HttpContext c, SurveyAnswerDto a) => SaveAnswer(c.SeedUser(), a, null));
app.MapPut("/Survey/Answer/{id:int}", (HttpContext c, int id, SurveyAnswerDto a) => SaveAnswer(c.SeedUser(), a, id));
app.MapGet("/Survey/Answer/{questionId:int}", (HttpContext c, int questionId) =>
{
    lock (store.Lock)
    {
        var mine = store.Answers.Where(a => a.QuestionId == questionId && a.AnswererCrewMemberId == c.SeedUser().CrewMemberId).ToList();
        return mine.Any() ? Results.Ok(mine) : Results.NotFound();
    }
});
app.MapGet("/Survey/AnswerNumbers/{questionId:int}", (int questionId) =>
{
    lock (store.Lock)
        return store.Questions.Any(q => q.Id == questionId) ? Results.Ok(store.AnswerNumbers(questionId)) : Results.NotFound();
});
app.MapGet("/Survey/Attachment/{id:int}", (int id) => store.Attachments.FirstOrDefault(a => a.Id == id) is { } a ? Results.Ok(a) : Results.NotFound());

// ---- push registration (the push service itself is not here)
app.MapPost("/NotificationRegisteration", (DeviceRegistrationDto d) =>
{
    lock (store.Lock) store.Devices[d.InstallationId ?? ""] = d;
    store.Log("device", $"{d.InstallationId} {d.Role} unit {d.UnitID} tags {string.Join(",", d.Tags ?? [])}");
    return Results.Ok();
});
app.MapPost("/NotificationRegisteration/unregister", (DeviceRegistrationDto d) =>
{
    lock (store.Lock) return store.Devices.Remove(d.InstallationId ?? "") ? Results.Ok() : Results.NotFound();
});
app.MapPost("/NotificationRegisteration/UpdateNotificationSounds", (DeviceRegistrationDto d) =>
{
    lock (store.Lock)
    {
        if (!store.Devices.TryGetValue(d.InstallationId ?? "", out var device))
            return Results.NotFound();
        (device.NotificationSoundForMissions, device.NotificationSoundForSurveys) = (d.NotificationSoundForMissions, d.NotificationSoundForSurveys);
    }
    store.Log("sounds", $"{d.InstallationId} missions {d.NotificationSoundForMissions}, surveys {d.NotificationSoundForSurveys}");
    return Results.Ok();
});

// ---- logger
foreach (string kind in new[] { "LogDebugString", "LogInfoString" })
{
    app.MapPost($"/Logger/{kind}", async (HttpRequest r) =>
    {
        string body = await new StreamReader(r.Body).ReadToEndAsync();
        store.Log(kind, body);
        return Results.Ok();
    });
}

// ---- routing: straight-line distance at 50 km/h with a 1.3 road factor; addresses of the nearest station
double Km(double lat0, double lon0, double lat1, double lon1)
{
    double R = 6371, dLat = (lat1 - lat0) * Math.PI / 180, dLon = (lon1 - lon0) * Math.PI / 180;
    double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat0 * Math.PI / 180) * Math.Cos(lat1 * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
    return 2 * R * Math.Asin(Math.Sqrt(a));
}
app.MapGet("/Routing/GetRouteSummary/{query}", (string query) =>
{
    var p = query.Split(',').Take(4).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    if (p.Length < 4)
        return Results.BadRequest();
    double km = Km(p[0], p[1], p[2], p[3]) * 1.3;
    var summary = new Summary { TravelTimeDuration = TimeSpan.FromMinutes(Math.Ceiling(km / 50 * 60)) };
    return Results.Ok(new RouteDirectionsSummaryDto { FormatVersion = "0.0.12", Routes = new[] { new ActDataModels.Models.Route { Summary = summary } } });
});
app.MapGet("/Routing/GetAddress/{query}", (string query) =>
{
    var p = query.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    var nearest = store.Seed.Stations.OrderBy(s => Km(p[0], p[1], s.Latitude, s.Longitude)).First();
    bool atStation = Km(p[0], p[1], nearest.Latitude, nearest.Longitude) < 0.2;
    var address = new AddressDto
    {
        StreetNameAndNumber = atStation ? nearest.Address : null,
        StreetName = atStation ? null : string.Format(CultureInfo.InvariantCulture, "{0:F4}, {1:F4}", p[0], p[1]),
        Municipality = nearest.City
    };
    return Results.Ok(new ReverseSearchAddressResultDto { Addresses = new[] { new ReverseSearchAddressItemDto { Address = address, position = query } } });
});

app.Run();
