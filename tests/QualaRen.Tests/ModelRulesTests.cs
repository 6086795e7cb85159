/*
 * Checks rules of the shared models library with no app or server involved. It covers push
 * payloads per platform, UTC normalisation, notification tags, splitting survey options, position
 * parsing and when an unavailable period applies.
 */
using ActDataModels.Models;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Rules of the shared models library that the app and its server rest on.
/// </summary>
public class ModelRulesTests
{
    [Fact]
    public void NotificationEvent_AndroidGetsDataOnly_OthersAlsoGetTheNotificationBlock()
    {
        // Android gets the data block only. The last argument marks the event critical, carried as
        // "True", while the default on iOS is "false" in lower case.
        var android = new NotificationEvent(NotificationEvent.OBJECT_TYPE_MISSION, "Hälytys", "Tulipalo", DeviceRegistrationDto.CLIENT_OS_ANDROID, true);
        Assert.Null(android.notification);
        Assert.Equal("Mission", android.data.object_type);
        Assert.Equal("True", android.data.is_critical);
        Assert.Equal("Tulipalo", android.ToString());

        var ios = new NotificationEvent(NotificationEvent.OBJECT_TYPE_SURVEY, "Kysely", "Vastaa \"nyt\"", DeviceRegistrationDto.CLIENT_OS_IOS);
        Assert.Equal("Survey", ios.notification.click_action);
        // Quotes in the body are escaped with backslashes inside the notification block.
        Assert.Equal("Vastaa \\\"nyt\\\"", ios.notification.body);
        Assert.Equal("false", ios.data.is_critical);
    }

    [Fact]
    public void ToKindUtc_RelabelsUnspecified_ConvertsLocal_AndKeepsNull()
    {
        var unspecified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Unspecified);
        Assert.Equal(DateTimeKind.Utc, unspecified.ToKindUtc().Kind);
        // Unspecified keeps its ticks and only gets relabelled; Local is converted to UTC instead.
        Assert.Equal(unspecified.Ticks, unspecified.ToKindUtc().Ticks);

        var local = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local);
        Assert.Equal(local.ToUniversalTime(), local.ToKindUtc());
        Assert.Null(((DateTime?)null).ToKindUtc());
    }

    [Fact]
    public void PersonalTag_UsesIdAndFirstWordOfDisplayName()
    {
        Assert.Equal("7_Anna", new UserDto { Id = 7, DisplayName = "Anna Berg" }.GetPersonalTagForNotification());
        // Without a display name, the tag falls back to a fixed word after the id.
        Assert.Equal("7_NameNullOrEmpty", new UserDto { Id = 7 }.GetPersonalTagForNotification());
    }

    [Fact]
    public void AnswerOptions_SplitIntoAnswerItemsOfTheQuestion()
    {
        var question = new SurveyQuestionDto { Id = 4, AnswerOptions = "Kyllä|Ei" };
        // "Kyllä|Ei" splits on the bar into two items, each tied to question 4. Null options give
        // a null list, not an empty one.
        Assert.Equal(new[] { "Kyllä", "Ei" }, question.AnswerOptionItemsList.Select(a => a.Answer));
        Assert.All(question.AnswerOptionItemsList, a => Assert.Equal(4, a.QuestionId));
        question.AnswerOptions = null;
        Assert.Null(question.AnswerOptionItemsList);
    }

    [Fact]
    public void WgsPosition_TryParse_RefusesMalformedJsonAndANull()
    {
        Assert.True(WgsPositionDto.TryParse("{\"PosLat\":60.4,\"PosLon\":25.1}", out var position));
        Assert.Equal(25.1, position.PosLon);
        Assert.False(WgsPositionDto.TryParse("{\"PosLat\":60.4,", out position));
        // "null" is valid JSON but yields no object, so TryParse returns false and leaves the out
        // value null.
        Assert.False(WgsPositionDto.TryParse("null", out position));
        Assert.Null(position);
    }

    [Fact]
    public void UnavailableSchedule_IsAvailableOnlyOutsideItsPeriod()
    {
        // A null endHours makes an open-ended period.
        UnavailableScheduleCrewMemberDto Period(int startHours, int? endHours) => new()
        {
            Schedule = new Schedule { StartTimeUTC = DateTime.UtcNow.AddHours(startHours), EndTimeUTC = endHours == null ? null : DateTime.UtcNow.AddHours(endHours.Value) }
        };
        // From an hour ago to an hour ahead covers now, so the user is unavailable. An open end is
        // also unavailable, while a period wholly in the future or past is available.
        Assert.False(Period(-1, 1).IsAvailable);
        Assert.False(Period(-1, null).IsAvailable);
        Assert.True(Period(1, 2).IsAvailable);
        Assert.True(Period(-2, -1).IsAvailable);
    }
}
