/*
 * Works the settings and user pages: language, unavailable period and automatic route estimation.
 * It checks their effect on screen, on the server and in stored preferences. Restart tests keep
 * the first session's Folder and start a second session on it, so stored preferences carry over.
 * The Backend fixture's Log shows what the server received.
 */
using System.Net;
using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Job 7: language, route estimation, unavailable period; the user page.
/// </summary>
[Collection("app")]
public class SettingsTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task Language_ChangesTextsAndMenus_IsSavedToTheProfile_AndKeptOverARestart()
    {
        string folder;
        using (var app = AppSession.Start("crew1"))
        {
            folder = app.Folder;
            await app.SignIn();
            Assert.True(await app.Phone.Menu("Asetukset"));
            Assert.True(await app.Phone.Tap("English"));
            Assert.True(await app.Phone.WaitFor("menu: Missions | Surveys | Settings | User"), app.Phone.Show());
            // The role name changes language along with the menu.
            Assert.Equal("Crew", QualaRen.App.user.Role.Name);
            await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("profile: crew1 language en")));
        }
        using var restarted = AppSession.Start("crew1", folder);
        // The English button text right after restart shows that the language choice was stored.
        Assert.True(await restarted.Phone.WaitFor("[I'm coming]"), restarted.Phone.Show());
    }

    [Fact]
    public async Task UnknownStoredLanguage_FallsBackToFinnish()
    {
        string folder = Directory.CreateTempSubdirectory("qualaren-phone-").FullName;
        // The preferences file is written before start-up with a culture the app doesn't offer.
        // Start-up must replace it with "fi".
        File.WriteAllText(Path.Combine(folder, "preferences.json"), "{\"Culture\":\"de\"}");
        using var app = AppSession.Start("crew1", folder);
        Assert.True(await app.Phone.WaitFor("Kirjaudu sisään jatkaaksesi"), app.Phone.Show());
        Assert.Equal("fi", Preferences.Get("Culture", ""));
    }

    [Fact]
    public async Task UnavailablePeriod_IsCreatedUpdatedAndRemovedOnTheServer()
    {
        using var app = AppSession.Start("crew1");
        await app.SignIn();
        var settings = app.Get<SettingsViewModel>();
        using var crew1 = await Api.SignIn("crew1");
        Assert.True(await app.Phone.Menu("Asetukset"));
        // Switch 2 is the unavailability toggle, and it starts off.
        Assert.True(await app.Phone.WaitFor("[switch 2: off]"), app.Phone.Show());
        Assert.True(await app.Phone.Tap("switch 2"));
        await app.UntilServer(async () => (await crew1.Get("/UnavailableSchedule")).IsSuccessStatusCode);
        var created = (await crew1.Json("/UnavailableSchedule"))[0];

        // The expected end is worked out before tapping: the midnight after the current end date.
        var end = settings.UnavailableTimeEndDate.Date.AddDays(1);
        Assert.True(await app.Phone.Tap("+1 vrk"));
        // Compared as UTC dates, because the server keeps UTC.
        await app.UntilServer(async () => (await crew1.Json("/UnavailableSchedule"))[0].GetProperty("schedule").GetProperty("endTimeUTC").GetDateTime().Date == end.ToUniversalTime().Date);
        // Same id as before, so extending the period updated the record and did not add a new one.
        Assert.Equal(created.GetProperty("id").GetInt32(), (await crew1.Json("/UnavailableSchedule"))[0].GetProperty("id").GetInt32());

        Assert.True(await app.Phone.Tap("switch 2"));
        // Turning the switch off deletes the period, after which the endpoint answers NotFound.
        await app.UntilServer(async () => (await crew1.Get("/UnavailableSchedule")).StatusCode == HttpStatusCode.NotFound);
        await app.Until(() => !settings.IsUnavailable);
    }

    [Fact]
    public async Task AutoRouteEstimation_AddsTheExtraMinutesToTheRoute_WhenEnrolling()
    {
        using var app = AppSession.Start("crew1");
        await app.SignIn();
        var vm = app.Get<MainPageViewModel>();
        // Both stations must be loaded, or the route to the station can't be estimated.
        await app.Until(() => vm.MyStations?.Count == 2 && vm.Missions.Count == 2);
        Assert.True(await app.Phone.Menu("Asetukset"));
        Assert.True(await app.Phone.WaitFor("[switch 1: off]"), app.Phone.Show());
        Assert.True(await app.Phone.Tap("switch 1"));
        Assert.True(await app.Phone.Type("stepper 1", "3"));
        Assert.True(await app.Phone.Menu("Tehtävät"));
        Assert.True(await app.Phone.WaitFor("[Tulen]"), app.Phone.Show());
        Assert.True(await app.Phone.Tap("Tulen"));
        await app.Until(() => vm.MyEnrollment?.EstimatedArriveTime != null);
        // The route from the phone to the station takes 2 minutes, plus 3 extra.
        Assert.Equal(5, vm.ArrivalTimeMinutes);
        // The arrival is stored in UTC. A range of 4 to 5 minutes allows for the time passed since
        // enrolling.
        Assert.InRange((vm.MyEnrollment.EstimatedArriveTime.Value - DateTime.UtcNow).TotalMinutes, 4, 5);
    }

    [Fact]
    public async Task UserPage_ShowsTheUserRoleAndStations()
    {
        using var app = AppSession.Start("crew2");
        await app.SignIn();
        Assert.True(await app.Phone.Menu("Käyttäjä"));
        Assert.True(await app.Phone.WaitFor("Keskusasema"), app.Phone.Show());
        string screen = app.Phone.Show();
        Assert.Contains("Liisa Korhonen", screen);
        Assert.Contains("liisa.korhonen@example.org", screen);
        Assert.Contains("Miehistö", screen);
    }
}
