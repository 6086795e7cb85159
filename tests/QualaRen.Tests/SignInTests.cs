/*
 * Covers start-up and the sign-in life cycle: the login page on first start, sign-in through the
 * browser, a restart that reuses the stored user, sign-out, and the menu each role gets. Lines in
 * the Backend log confirm what the server recorded, such as the sign-in, the device registration
 * and the logout.
 */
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
        // Sign-in opened exactly one external page, the browser.
        Assert.Single(app.Phone.Launcher.Opened);
        await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("Kirjautuminen: crew1 (CREW)")));
        // The organisation's config replaces the defaults the app starts with.
        Assert.Equal("10", app.Get<QualaRen.Services.APIService>().ConfigEndpoint.GetConfigValueByName("MauiAppPollIntervalInSeconds"));
    }

    [Fact]
    public async Task PushToken_IsRegisteredByTheUITimer_AndErrorsAreLoggedToTheApi()
    {
        using var app = AppSession.Start("crew1");
        // The token is flagged new before sign-in, so the UI timer registers it. Afterwards the
        // flag reads "false", so the token is not registered again.
        Preferences.Set("DeviceToken", "fcm-token-1");
        Preferences.Set("IsTokenNew", "true");
        await app.SignIn();
        await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("device: ") && l.Contains(" CREW unit")));
        Assert.Equal("false", Preferences.Get("IsTokenNew", ""));
        // Setting the mission sound on the UI thread registers the device again, now with the
        // sound file's path.
        await app.OnUI(() => Task.FromResult(app.Get<SettingsViewModel>().NotificationSoundForMission = "Virve"));
        await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("missions Sounds/virve.wav, surveys default")));

        // The error is sent to the API and shows up in the server log as a LogDebugString entry.
        await QualaRen.App.LogException(new InvalidOperationException("Testivirhe"), "Virhe", "Kokeilu", null);
        await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("LogDebugString") && l.Contains("Testivirhe")));
    }

    [Fact]
    public async Task Restart_WithTheStoredUser_SignsInAgainWithoutTheBrowser()
    {
        string folder;
        using (var first = AppSession.Start("crew1"))
        {
            await first.SignIn();
            folder = first.Folder;
        }
        using var app = AppSession.Start("crew1", folder);
        Assert.True(await app.Phone.WaitFor("menu: Tehtävät"), app.Phone.Show());
        // The browser was never opened, so the stored user alone signed the app in.
        Assert.Empty(app.Phone.Launcher.Opened);
        Assert.Equal("CREW", QualaRen.App.user.RoleKeyValue);
    }

    [Fact]
    public async Task SignOut_FromTheUserPage_ReturnsToLoginPage_AndTheNextStartToo()
    {
        string folder;
        using (var app = AppSession.Start("crew1"))
        {
            await app.SignIn();
            folder = app.Folder;
            Assert.True(await app.Phone.Menu("Käyttäjä"));
            Assert.True(await app.Phone.WaitFor("Matti Virtanen"), app.Phone.Show());
            Assert.True(await app.Phone.Tap("Kirjaudu ulos"));
            Assert.True(await app.Phone.WaitFor("Kirjaudu sisään jatkaaksesi"), app.Phone.Show());
            await app.Until(() => backend.Log.ToArray().Any(l => l.Contains("logout: crew1")));
        }
        using var restarted = AppSession.Start("crew1", folder);
        // Sign-out also clears the stored user, so the next start shows the login page again.
        Assert.True(await restarted.Phone.WaitFor("Kirjaudu sisään jatkaaksesi"), restarted.Phone.Show());
    }

    [Theory]
    [InlineData("staff1", "menu: Kyselyt | Asetukset | Käyttäjä", "STAFF")]
    [InlineData("unit1", "menu: Tehtävät | Valitse yksikkö | Asetukset | Käyttäjä", "UNIT")]
    public async Task EachRole_GetsItsOwnMenu(string user, string menu, string role)
    {
        using var app = AppSession.Start(user);
        await app.SignIn();
        Assert.Contains(menu, app.Phone.Show());
        Assert.Equal(role, QualaRen.App.user.RoleKeyValue);
    }
}
