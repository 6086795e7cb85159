// Stands in for QualaRen's backend: an in-memory store seeded from data.json.
using System.Text.Json;
using ActDataModels.Models;

namespace ActApi;

public record SeedUser(int Id, string Username, string DisplayName, string Email, List<string> Roles, List<int> OrganizationIds, int CrewMemberId, List<int> StationIds);
public record SeedCrewMember(int Id, string Name, int OrganizationId, List<int> CodeIds);
public record SeedStation(int Id, string Name, string Address, string City, double Latitude, double Longitude, int OrganizationId);
public record SeedAttachment(int Id, string Name, string Type, string Text);
public record SeedQuestion(int Id, int OrganizationId, SurveyType Type, string Title, string Question, string Comment, string AnswerOptions,
    List<QuantityAnswer> QuantityAnswers, double HoursAgo, double ValidForHours, List<SeedAttachment> Attachments);
public class SeedMission : MissionDto
{
    public double MinutesAgo { get; set; }
    public List<int> StationIds { get; set; } = new();
    public List<int> EntityIds { get; set; } = new();
}
public record SeedData(string TenantId, string ClientId, List<CodeDto> Codes, List<SeedCrewMember> CrewMembers,
    List<SeedUser> Users, List<SeedStation> Stations, List<Entity> Entities, List<SeedMission> Missions, List<SeedQuestion> Questions, List<ConfigDto> Configs);

/// <summary>
/// A station as the app reads it: the group, its enrollments and the numbers computed from them.
/// </summary>
public class StationDto : Group
{
    public EnrollmentNumberDto EnrollmentNumbers { get; set; }
}

public class Store
{
    public readonly object Lock = new();
    public SeedData Seed { get; }
    public List<SeedMission> Missions { get; }
    public List<Enrollment> Enrollments { get; } = new();
    public List<UnavailableScheduleCrewMemberDto> Unavailables { get; } = new();
    public List<SurveyQuestionDto> Questions { get; } = new();
    public Dictionary<int, int> QuestionOrganization { get; } = new();
    public List<SurveyAttachment> Attachments { get; } = new();
    public List<SurveyAnswerDto> Answers { get; } = new();
    public Dictionary<int, UserProfileDto> Profiles { get; } = new();
    public Dictionary<string, DeviceRegistrationDto> Devices { get; } = new();
    private int nextId = 5000;

    public Store(string dataFile)
    {
        Seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web);
        Missions = Seed.Missions;
        foreach (var m in Missions)
            m.Time = DateTime.UtcNow.AddMinutes(-m.MinutesAgo);
        foreach (var q in Seed.Questions)
        {
            var created = DateTime.UtcNow.AddHours(-q.HoursAgo);
            var attachments = q.Attachments.Select(a => new SurveyAttachment { Id = a.Id, SurveyQuestionId = q.Id, Name = a.Name, Type = a.Type, Data = System.Text.Encoding.UTF8.GetBytes(a.Text) }).ToList();
            Attachments.AddRange(attachments);
            Questions.Add(new SurveyQuestionDto
            {
                Id = q.Id, Type = q.Type, Title = q.Title, Question = q.Question, Comment = q.Comment, AnswerOptions = q.AnswerOptions,
                QuantityAnswers = q.QuantityAnswers, QuestionCreatedUtc = created, QuestionValidFromUtc = created,
                QuestionValidUntilUtc = created.AddHours(q.ValidForHours), Critical = false,
                Attachments = attachments.Select(a => new SurveyAttachment { Id = a.Id, SurveyQuestionId = a.SurveyQuestionId, Name = a.Name, Type = a.Type }).ToList(),
                OrganizationIds = new() { new() { q.OrganizationId } }
            });
            QuestionOrganization[q.Id] = q.OrganizationId;
        }
    }

    public int NextId() => Interlocked.Increment(ref nextId);

    public SeedUser User(string username) => Seed.Users.FirstOrDefault(u => u.Username == username);

    public SeedUser UserOfCrewMember(int crewMemberId) => Seed.Users.FirstOrDefault(u => u.CrewMemberId == crewMemberId);

    public CrewMember CrewMember(int id)
    {
        var seed = Seed.CrewMembers.FirstOrDefault(c => c.Id == id);
        if (seed == null)
            return null;
        return new CrewMember
        {
            Id = seed.Id, Name = seed.Name, OrganizationId = seed.OrganizationId,
            Skills = seed.CodeIds.Select(codeId => new Skill { Id = seed.Id * 100 + codeId, CodeId = codeId, CrewMemberId = seed.Id,
                Code = new Code { Id = codeId, Name = Seed.Codes.First(c => c.Id == codeId).Name } }).ToList(),
            UnavailableSchedules = Unavailables.Where(u => u.CrewMemberID == id).Select(u => new UnavailableScheduleCrewMember
                { Id = u.Id, CrewMemberID = u.CrewMemberID, ScheduleID = u.ScheduleID, Schedule = CopySchedule(u.Schedule) }).ToList<UnavailableScheduleCrewMember>()
        };
    }

    public static Schedule CopySchedule(Schedule s) => new() { Id = s.Id, Name = s.Name, StartTimeUTC = s.StartTimeUTC, EndTimeUTC = s.EndTimeUTC };

    public Enrollment EnrollmentView(Enrollment row) => new()
    {
        Id = row.Id, GroupId = row.GroupId, EstimatedArriveTime = row.EstimatedArriveTime, ClientSendTime = row.ClientSendTime,
        Status = row.Status, StatusConst = row.StatusConst, OrganizationId = row.OrganizationId, CrewMemberId = row.CrewMemberId,
        ServerReceivedTime = row.ServerReceivedTime, CrewMember = CrewMember(row.CrewMemberId)
    };

    public Group PlainGroup(SeedStation s, bool withEntities = false)
    {
        var group = new Group { Id = s.Id, Name = s.Name, Address = s.Address, Description = s.City, Latitude = s.Latitude, Longitude = s.Longitude, ProGroupRid = "", IntegrationName = "" };
        if (withEntities)
            group.Entities.AddRange(Seed.Entities.Where(e => e.GroupId == s.Id));
        return group;
    }

    /// <summary>
    /// A station with its enrollments and the at-station / on-the-way / declined numbers.
    /// </summary>
    public StationDto Station(SeedStation s)
    {
        var station = new StationDto { Id = s.Id, Name = s.Name, Address = s.Address, Description = s.City, Latitude = s.Latitude, Longitude = s.Longitude, ProGroupRid = "", IntegrationName = "" };
        var rows = Enrollments.Where(e => e.GroupId == s.Id).ToList();
        station.Enrollments.AddRange(rows.Select(EnrollmentView));
        var now = DateTime.UtcNow;
        station.EnrollmentNumbers = new EnrollmentNumberDto
        {
            GroupId = s.Id, Time = now,
            AtStation = rows.Count(e => e.EstimatedArriveTime != null && e.EstimatedArriveTime <= now),
            OnTheWay = rows.Count(e => e.EstimatedArriveTime > now),
            Rejected = rows.Count(e => e.EstimatedArriveTime == null)
        };
        return station;
    }

    public Mission MissionView(SeedMission m)
    {
        var mission = new Mission
        {
            Id = m.Id, Time = m.Time, MissionCode = m.MissionCode, MissionLevel = m.MissionLevel, MissionCodeText = m.MissionCodeText,
            TargetName = m.TargetName, TargetAddress = m.TargetAddress, TargetStreeNumber = m.TargetStreeNumber, TargetStreetStaircase = m.TargetStreetStaircase,
            TargetCity = m.TargetCity, PosLat = m.PosLat, PosLon = m.PosLon, AlarmedUnits = m.AlarmedUnits, ExtraInfo = m.ExtraInfo
        };
        foreach (int stationId in m.StationIds)
        {
            var seed = Seed.Stations.FirstOrDefault(s => s.Id == stationId);
            if (seed != null)
                mission.GroupMissions.Add(new GroupMission { Id = m.Id * 100 + stationId, GroupId = stationId, MissionId = m.Id, Group = PlainGroup(seed, true) });
        }
        foreach (int entityId in m.EntityIds)
            mission.MissionEntities.Add(new MissionEntity { Id = m.Id * 1000 + entityId, MissionId = m.Id, EntityId = entityId });
        return mission;
    }

    public List<SurveyAnswerNumbersDto> AnswerNumbers(int questionId)
    {
        var question = Questions.First(q => q.Id == questionId);
        return (question.AnswerOptionItemsList ?? new()).Select((o, i) => new SurveyAnswerNumbersDto
        {
            Id = i + 1, QuestionId = questionId, Answer = o.Answer,
            Count = Answers.Count(a => a.QuestionId == questionId && a.Answer == o.Answer)
        }).ToList();
    }

    public void Log(string kind, string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {kind}: {text}");
}
