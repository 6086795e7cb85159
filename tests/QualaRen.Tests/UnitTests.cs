/*
 * Covers the unit role: picking a unit, seeing that unit's missions including ones posted live,
 * and opening a mission's details and map link. It also checks the stored unit across restarts, a
 * change of unit from the menu, and stored values that must be refused. Preferences set before
 * SignIn act as what an earlier run of the app stored.
 */
using QualaRen.Services;
using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Job 8: the unit role picks its unit, sees the unit's missions and their details.
/// </summary>
[Collection("app")]
public class UnitTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task Unit_PicksItsUnit_SeesItsMissionsLive_OpensOne_AndKeepsTheUnitOverARestart()
    {
        string folder;
        using (var app = AppSession.Start("unit1"))
        {
            folder = app.Folder;
            await app.SignIn();
            // The picker starts empty and lists the organisation's two units.
            Assert.True(await app.Phone.WaitFor("picker: [] of KUP101 | KUP201"), app.Phone.Show());
            Assert.True(await app.Phone.Pick("KUP101"));
            Assert.True(await app.Phone.Tap("Accept"));
            var vm = app.Get<MainPageViewModel>();
            await app.Until(() => vm.Missions.Count == 1 && app.Phone.CurrentPage is QualaRen.View.MainPage);
            // A unit sees missions but no enrol button.
            Assert.DoesNotContain("[Tulen]", app.Phone.Show());

            using var alarmCentre = await Api.SignIn("staff1");
            // A mission for entity 100, the picked unit, arrives live and takes the count from 1
            // to 2.
            await alarmCentre.Post("/Mission", new { missionCode = "103", missionLevel = "A", missionCodeText = "Ensivastetehtävä", targetCity = "Kerava", posLat = 60.40, posLon = 25.10, stationIds = new[] { 10 }, entityIds = new[] { 100 } });
            await app.Until(() => vm.Missions.Count == 2);

            Assert.True(await app.Phone.Tap("Rakennuspalo"));
            Assert.True(await app.Phone.WaitFor("Kerrostalo"), app.Phone.Show());
            Assert.Contains("[image https://atlas.microsoft.com/map/static", app.Phone.Show());
            Assert.True(await app.Phone.Tap("Näytä sijainti kartalla"));
            // The map link is built from the mission's coordinates.
            Assert.Contains("https://www.google.com/maps/search/?api=1&query=60.4045,25.103", app.Phone.Launcher.Opened);
        }
        using var restarted = AppSession.Start("unit1", folder);
        // After restart the stored unit leads straight to the main page with both missions, with
        // no picker.
        await restarted.Until(() => restarted.Phone.CurrentPage is QualaRen.View.MainPage && restarted.Get<MainPageViewModel>().Missions.Count == 2);
    }

    [Fact]
    public async Task Unit_PicksAnotherUnitFromTheMenu_AndLandsOnItsMissions()
    {
        using var app = AppSession.Start("unit1");
        Microsoft.Maui.Storage.Preferences.Set("DefaultUnitID", 100);
        Microsoft.Maui.Storage.Preferences.Set("DefaultUnit", "KUP101");
        Microsoft.Maui.Storage.Preferences.Set("DeviceToken", "fcm-token-2");
        Microsoft.Maui.Storage.Preferences.Set("IsTokenNew", "true");
        await app.SignIn();
        await app.Until(() => app.Phone.CurrentPage is QualaRen.View.MainPage);
        // The unit's push registration is tagged with the user's name.
        await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("UNIT unit 100 tags Ari Nieminen")));
        Assert.True(await app.Phone.Menu("Valitse yksikkö"));
        Assert.True(await app.Phone.WaitFor("picker: [KUP101] of KUP101 | KUP201"), app.Phone.Show());
        Assert.True(await app.Phone.Pick("KUP201"));
        Assert.True(await app.Phone.Tap("Accept"));
        // Picking KUP201 switches the view to entity 101.
        await app.Until(() => app.Phone.CurrentPage is QualaRen.View.MainPage && app.Get<MainPageViewModel>().MyEntity?.Id == 101);
    }

    [Theory]
    [InlineData(999)]
    [InlineData(200)]
    public async Task StoredUnit_ThatIsGoneOrOfAnotherOrganisation_IsNotTaken(int storedUnit)
    {
        using var app = AppSession.Start("unit1");
        Microsoft.Maui.Storage.Preferences.Set("DefaultUnitID", storedUnit);
        Microsoft.Maui.Storage.Preferences.Set("DefaultUnit", "IUP301");
        await app.SignIn();
        // Unit 999 doesn't exist and 200 belongs to another organisation. In both cases the stored
        // id is reset to -1 and no unit is taken. Only the missing unit is checked to reach the
        // picker.
        await app.Until(() => Microsoft.Maui.Storage.Preferences.Get("DefaultUnitID", 0) == -1);
        Assert.Null(app.Get<APIService>().EntityEndpoint.MyEntity);
        if (storedUnit == 999)
            Assert.True(await app.Phone.WaitFor("picker:"), app.Phone.Show());
    }
}
