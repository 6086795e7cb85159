using ActDataModels.Models;
using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Jobs 3, 4, 5 and 9: the crew main page, enrolment, arrival time and live updates.
/// </summary>
[Collection("app")]
public class CrewTests : IClassFixture<Backend>
{
    static QualaRen.Models.Station Station(MainPageViewModel vm, int id) => vm.MyStations.FirstOrDefault(s => s.Id == id);

    [Fact]
    public async Task Enrolling_ComingCountsOnTheWay_AndAnotherUsersEnrolmentArrivesLive()
    {
        using var app = AppSession.Start("crew1");
        await app.SignIn();
        var vm = app.Get<MainPageViewModel>();
        await app.Until(() => Station(vm, 10)?.EnrollmentNumbers != null && vm.Missions.Count == 2);

        Assert.True(await app.Phone.Tap("Tulen"));
        await app.Until(() => vm.EnrollmentInfo2 == "Olen ilmoittautunut saapuvaksi" && Station(vm, 10).EnrollmentNumbers.OnTheWay == 1);
        Assert.Equal(new[] { "Matti Virtanen" }, Station(vm, 10).EnrollmentNumbers.OnTheWayNames.Select(c => c.Name));

        using var crew2 = await Api.SignIn("crew2");
        var response = await crew2.Post("/Enrollment", new EnrollmentDto { GroupId = 10, Status = "Kieltäydyn", StatusConst = "REJECTED", ClientSendTime = DateTime.UtcNow });
        Assert.True(response.IsSuccessStatusCode);
        await app.Until(() => Station(vm, 10).EnrollmentNumbers.Rejected == 1 && Station(vm, 10).EnrollmentNumbers.OnTheWay == 1);
        Assert.Equal("Liisa Korhonen (EA)", Station(vm, 10).EnrollmentNumbers.RejectedNames.Single());
    }
}
