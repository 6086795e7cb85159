/*
 * Runs the app as a signed-in crew member while other users change the same backend through Api,
 * and checks the main page, enrolment, arrival time and live updates against both sides. Each test
 * starts its own AppSession and waits with Until for loading to finish. It then taps on the
 * simulated phone and polls the view model or the server for the expected state. A mission a test
 * posts is deleted again in finally, so other tests in the shared "app" collection don't see it.
 */
using System.Net;
using ActDataModels.Models;
using QualaRen.Services;
using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Jobs 3, 4, 5 and 9: the crew main page, enrolment, arrival time and live updates.
/// </summary>
[Collection("app")]
public class CrewTests : IClassFixture<Backend>
{
    /// <summary>
    /// Returns null while the user's stations are loading or if no station has that id, so callers
    /// use ?. until data is in.
    /// </summary>
    static QualaRen.Models.Station Station(MainPageViewModel vm, int id) => vm.MyStations.FirstOrDefault(s => s.Id == id);

    static async Task<(AppSession, MainPageViewModel)> SignedIn(string user)
    {
        var app = AppSession.Start(user);
        await app.SignIn();
        var vm = app.Get<MainPageViewModel>();
        // Sign-in doesn't mean data has loaded. This waits until station 10 has its enrolment
        // counts and both seeded missions are listed, which every test below assumes.
        await app.Until(() => Station(vm, 10)?.EnrollmentNumbers != null && vm.Missions.Count == 2);
        return (app, vm);
    }

    [Fact]
    public async Task MainPage_ShowsMissionsOfTheStations_AndTheStationsWithNamesAndSkills()
    {
        using var crew2 = await Api.SignIn("crew2");
        var arrival = DateTime.UtcNow.AddMinutes(15);
        // The other user enrols before crew1 signs in, so the first load of the main page already
        // holds an arrival.
        await crew2.Post("/Enrollment", new EnrollmentDto { GroupId = 10, Status = "Ilmoittauduin saapuvaksi", StatusConst = "ONTHEWAY", EstimatedArriveTime = arrival, ClientSendTime = DateTime.UtcNow });
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        Assert.True(await app.Phone.Tap("Matkalla"));
        string screen = app.Phone.Show();
        Assert.Contains("Keskusasema", screen);
        Assert.Contains("Rakennuspalo: keskisuuri", screen);
        Assert.Contains("Pohjoinen asema", screen);
        // The arrival is shown as local HH:mm, so the expected text is built from the same value
        // converted the same way.
        Assert.Contains($"Liisa Korhonen (EA) {arrival.ToLocalTime():HH:mm}", screen);

        // Those on the way are listed by their arrival, not by name: Matti in 10 minutes, then Liisa in 15.
        Assert.True(await app.Phone.Tap("Tulen"));
        // crew1's own tap takes the on-the-way count from 1 to 2.
        await app.Until(() => Station(vm, 10).EnrollmentNumbers.OnTheWay == 2);
        Assert.Equal(new[] { "Matti Virtanen", "Liisa Korhonen" }, Station(vm, 10).EnrollmentNumbers.OnTheWayNames.Select(c => c.Name));
    }

    [Fact]
    public async Task Enrolling_ComingAndDeclining_ChangesTheNumbers_AndAnotherUsersEnrolmentArrivesLive()
    {
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        Assert.True(await app.Phone.Tap("Tulen"));
        await app.Until(() => vm.EnrollmentInfo2 == "Olen ilmoittautunut saapuvaksi" && Station(vm, 10).EnrollmentNumbers.OnTheWay == 1);
        Assert.Equal(new[] { "Matti Virtanen" }, Station(vm, 10).EnrollmentNumbers.OnTheWayNames.Select(c => c.Name));
        // The station's numbers on the screen follow the recount.
        var lines = app.Phone.Show().Split('\n').Select(l => l.Trim()).ToList();
        // The on-the-way count is the screen line just after its heading, so this checks the
        // rendered page and not only the view model.
        Assert.Equal("1", lines[lines.IndexOf("Matkalla") + 1]);

        using var crew2 = await Api.SignIn("crew2");
        // This rejection reaches crew1's app over the live connection, and the test triggers no
        // refresh.
        Assert.True((await crew2.Post("/Enrollment", new EnrollmentDto { GroupId = 10, Status = "Kieltäydyn", StatusConst = "REJECTED", ClientSendTime = DateTime.UtcNow })).IsSuccessStatusCode);
        await app.Until(() => Station(vm, 10).EnrollmentNumbers.Rejected == 1);
        Assert.Equal("Liisa Korhonen (EA)", Station(vm, 10).EnrollmentNumbers.RejectedNames.Single());

        Assert.True(await app.Phone.Tap("Kieltäydyn"));
        await app.Until(() => vm.EnrollmentInfo2 == "Kieltäydyn" && Station(vm, 10).EnrollmentNumbers.Rejected == 2 && Station(vm, 10).EnrollmentNumbers.OnTheWay == 0);
        // Rejected names carry skills in parentheses and keep the earlier rejection first.
        Assert.Equal(new[] { "Liisa Korhonen (EA)", "Matti Virtanen (SS, C)" }, Station(vm, 10).EnrollmentNumbers.RejectedNames);
    }

    [Fact]
    public async Task Enrolling_WithMissionsAtBothStations_AsksForTheStation()
    {
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        using var alarmCentre = await Api.SignIn("staff1");
        using var crew1 = await Api.SignIn("crew1");
        // Station 10 already has a mission, so a mission at station 11 gives crew1 missions at
        // both stations, and tapping "Tulen" must ask which station.
        var posted = await alarmCentre.Post("/Mission", new { missionCode = "103", missionLevel = "A", missionCodeText = "Ensivastetehtävä", targetCity = "Järvenpää", posLat = 60.47, posLon = 25.09, stationIds = new[] { 11 }, entityIds = new[] { 101 } });
        int id = System.Text.Json.JsonDocument.Parse(await posted.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();
        try
        {
            await app.Until(() => vm.Missions.Any(m => m.Id == id));
            // Server snapshot taken before cancelling. After the one-second delay it must be
            // unchanged, which shows Peruuta sent nothing.
            string before = await (await crew1.Get("/Enrollment")).Content.ReadAsStringAsync();
            Assert.True(await app.Phone.Tap("Tulen"));
            Assert.True(await app.Phone.WaitFor("*** [Keskusasema] [Pohjoinen asema] [Peruuta]"), app.Phone.Show());
            Assert.True(await app.Phone.Tap("Peruuta"));
            await Task.Delay(1000);
            Assert.Equal(before, await (await crew1.Get("/Enrollment")).Content.ReadAsStringAsync());

            Assert.True(await app.Phone.Tap("Tulen"));
            Assert.True(await app.Phone.WaitFor("*** [Keskusasema] [Pohjoinen asema] [Peruuta]"), app.Phone.Show());
            Assert.True(await app.Phone.Tap("Pohjoinen asema"));
            // The enrolment list is read only once the endpoint answers with success. Group 11
            // shows the picked station was used.
            await app.UntilServer(async () => (await crew1.Get("/Enrollment")).IsSuccessStatusCode && (await crew1.Json("/Enrollment"))[0].GetProperty("groupId").GetInt32() == 11);
            Assert.Equal("ONTHEWAY", (await crew1.Json("/Enrollment"))[0].GetProperty("statusConst").GetString());
        }
        finally
        {
            await alarmCentre.Delete($"/Mission/{id}");
        }
    }

    [Fact]
    public async Task NotificationAction_IsSentByTheUITimer()
    {
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        using var crew1 = await Api.SignIn("crew1");
        // An action that can't reach the server leaves the timer free for the next one.
        string address = QualaRen.App.APIBaseAddress;
        // An unreachable port makes the first action fail. The address is restored before the
        // second action is queued.
        QualaRen.App.APIBaseAddress = "https://localhost:1";
        Preferences.Set("SendEnrollmentRequestedTime", DateTime.Now);
        Preferences.Set("SendEnrollment", NotificationEvent.NOTIFICATION_ACCEPT_ACTION);
        await app.Until(() => !Preferences.ContainsKey("SendEnrollment"));
        QualaRen.App.APIBaseAddress = address;

        Preferences.Set("SendEnrollmentRequestedTime", DateTime.Now);
        Preferences.Set("SendEnrollment", NotificationEvent.NOTIFICATION_DECLINE_ACTION);
        // The decline is stored on the server as REJECTED for group 10, the station crew1 has a
        // mission at here.
        await app.Until(() => vm.MyEnrollment?.Status == "Kieltäydyn");
        var mine = (await crew1.Json("/Enrollment"))[0];
        Assert.Equal("REJECTED", mine.GetProperty("statusConst").GetString());
        Assert.Equal(10, mine.GetProperty("groupId").GetInt32());
    }

    [Fact]
    public async Task ChangeArrivalTime_MinutesAndRouteEstimate_AreKeptOnConfirm()
    {
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        Assert.True(await app.Phone.Tap("Muuta aikaa"));
        Assert.True(await app.Phone.WaitFor("Keskusasema"), app.Phone.Show());
        Assert.True(await app.Phone.Tap("+5min"));
        // One +5min tap shows 15 min, so the dialog opened at 10 minutes.
        Assert.True(await app.Phone.WaitFor("15 min"), app.Phone.Show());
        Assert.True(await app.Phone.Tap("Laske aika reitin mukaan"));
        // 1.1 km from the phone's position, by road 1.4 km at 50 km/h.
        Assert.True(await app.Phone.WaitFor("60.4100, 25.0900, Kerava - Asemakatu 1, Kerava"), app.Phone.Show());
        // 1.4 km at 50 km/h takes 1.68 minutes, which is shown rounded up to 2 min.
        Assert.Contains("2 min", app.Phone.Show());
        Assert.True(await app.Phone.Tap("OK"));
        // OK keeps the route estimate of 2 and not the 15 set by hand, and stores it in
        // Preferences too.
        await app.Until(() => app.Phone.CurrentPage is QualaRen.View.MainPage && vm.ArrivalTimeMinutes == 2);
        Assert.Equal(2, Preferences.Get("ArrivalTimeMinutes", 0));
    }

    [Fact]
    public async Task ArrivalTimeInThePast_IsRefusedWithTheServersMessage()
    {
        var (app, _) = await SignedIn("crew1");
        using var __ = app;
        var endpoint = app.Get<APIService>().EnrollmentEndpoint;
        // InsertEnrollment is not public, so it is invoked through reflection to send an arrival
        // ten minutes in the past straight to the server. The returned task is then awaited by
        // ThrowsAsync.
        var insert = (Task<EnrollmentDto>)endpoint.GetType().GetMethod("InsertEnrollment", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(endpoint, [new EnrollmentDto { GroupId = 10, EstimatedArriveTime = DateTime.UtcNow.AddMinutes(-10), Status = "Ilmoittauduin saapuvaksi" }])!;
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => insert);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The exception carries the server's own message text and its 400 status.
        Assert.Equal("Arvioitu saapumisaika on menneisyydessä.", refused.Message);
    }

    [Fact]
    public async Task LiveUpdates_UnavailabilityAndDeletions_ChangeTheListsWithoutARefresh()
    {
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        using var crew2 = await Api.SignIn("crew2");
        // Connecting again, as RegisterToGroup does while the connection is down, leaves one
        // connection receiving, so each update arrives once.
        var hub = app.Get<HubService>();
        // Both calls run on the UI thread and must return true before the handler is counted.
        Assert.True(await app.OnUI(() => hub.ConnectSignalR()) && await app.OnUI(() => hub.RegisterToGroup(false)));
        int schedules = 0;
        // Interlocked, since updates may be handled off the test's thread.
        hub.DataUpdateReceived += update => { if (update is UnavailableScheduleCrewMemberDto) Interlocked.Increment(ref schedules); };
        var schedule = new UnavailableScheduleCrewMemberDto { Schedule = new Schedule { Name = "Estynyt", StartTimeUTC = DateTime.UtcNow.AddHours(-1), EndTimeUTC = DateTime.UtcNow.AddHours(5) } };
        var saved = System.Text.Json.JsonDocument.Parse(await (await crew2.Put("/UnavailableSchedule", schedule)).Content.ReadAsStringAsync()).RootElement;
        // While the period lasts, the other user counts as rejected, with the schedule name
        // appended.
        await app.Until(() => Station(vm, 10).EnrollmentNumbers.RejectedNames.Contains("Liisa Korhonen (EA) (Estynyt)"));
        // The one-second wait leaves time for a duplicate update to arrive before checking that
        // exactly one did.
        await Task.Delay(1000);
        Assert.Equal(1, schedules);

        await crew2.Delete($"/UnavailableSchedule/{saved.GetProperty("id").GetInt32()}");
        await app.Until(() => !Station(vm, 10).EnrollmentNumbers.RejectedNames.Any(n => n.StartsWith("Liisa")));

        // Deleting one of the two seeded missions must drop the list from 2 to 1 without a
        // refresh.
        await crew2.Delete("/Mission/1001");
        await app.Until(() => vm.Missions.Count == 1);
    }
}
