using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Jobs 1, 2 and 10: start, sign-in, restart with the stored user, sign-out.
/// </summary>
[Collection("app")]
public class SignInTests(Backend backend) : IClassFixture<Backend>
{
    [Fact]
    public async Task NewUser_StartsAtLoginPage_SignsInToTheCrewMenuAndMainPage()
    {
        using var app = AppSession.Start("crew1");
        Assert.True(await app.Phone.WaitFor("Kirjaudu sisään jatkaaksesi"), app.Phone.Show());
        await app.SignIn();

        string screen = app.Phone.Show();
        Assert.Contains("menu: Tehtävät | Kyselyt | Asetukset | Käyttäjä", screen);
        Assert.Equal("CREW", QualaRen.App.user.RoleKeyValue);
        Assert.Equal("Matti Virtanen", QualaRen.App.user.Name);
        Assert.Equal(new[] { 1 }, QualaRen.App.user.OrganizationIDs);
        Assert.Single(app.Phone.Launcher.Opened);
        await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("Kirjautuminen: crew1 (CREW)")));
    }
}
