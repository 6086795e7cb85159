using ActDataModels.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Controls;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using QualaRen.View;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System.Net.Http.Json;
using MAUI.MSALClient;
using QualaRen.Helpers;

namespace QualaRen.ViewModels;

public partial class LoginViewModel : BaseViewModel
{
    IConnectivity connectivity;
    MainPageViewModel mainPageViewModel;
    SurveyViewModel surveyViewModel;
    APIService apiService;
    FlyoutHeaderControl _flyoutHeaderControl;

    /// <summary>
    /// The generated User, Password and IsUnit properties carry the form input for data binding.
    /// </summary>
    [ObservableProperty]
    string user;

    [ObservableProperty]
    string password;

    [ObservableProperty]
    bool isUnit;

    public LoginViewModel(IConnectivity connectivity, MainPageViewModel mainPageViewModel, SurveyViewModel surveyViewModel, APIService apiService, FlyoutHeaderControl flyoutHeaderControl)
    {
        this.connectivity = connectivity;
        this.mainPageViewModel = mainPageViewModel;
        this.surveyViewModel = surveyViewModel;
        this.apiService = apiService;
        _flyoutHeaderControl = flyoutHeaderControl;
    }

    /// <summary>
    /// Signs in (silently for a stored user, otherwise through the sign-in page), loads the user's
    /// info, role and crew member from the API into App.user, and opens the role's menu and first
    /// page. Returns false when the user can't be signed in.
    /// </summary>
    [RelayCommand]
    public async Task<bool> Login(UserInfo storedUser)
    {
        if (IsBusy)
            return false;
        IsBusy = true;
        try
        {
            if (connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await Shell.Current.DisplayAlert(Strings.Problem, Strings.ProblemInternet, "OK");
                return false;
            }
            try
            {
                await PublicClientSingleton.Instance.AcquireTokenSilentAsync();
            }
            catch (MsalUiRequiredException) when (storedUser == null)
            {
                await PublicClientSingleton.Instance.AcquireTokenInteractiveAsync();
            }
            AuthenticationResult auth = PublicClientSingleton.Instance.MSALClientHelper.AuthResult;

            MyVeryOwnInfo info = await apiService.UserEndpoint.GetMyVeryOwnInfoAsync();
            List<string> roles = await apiService.RolesEndpoint.GetUserRoles();
            KeyValuePair<string, string> role = new[] { UserInfo.crewRole, UserInfo.staffRole, UserInfo.unitRole }
                .FirstOrDefault(r => roles?.Contains(r.Value) == true);
            if (role.Value == null)
            {
                await Shell.Current.DisplayAlert(Strings.Problem, Strings.YouDoNotHaveRoleForThisApplicationContactSupport, "OK");
                return false;
            }
            if (info?.crewMemberId == null || !info.crewMemberId.Any())
            {
                await Shell.Current.DisplayAlert(Strings.Problem, Strings.UserinfoNotFoundContactSupport, "OK");
                return false;
            }
            CrewMember crewMember = await apiService.CrewMemberEndpoint.GetCrewMemberAsync(info.crewMemberId.First());

            App.user = new UserInfo
            {
                Username = info.user?.UserPrincipalName ?? auth.Account.Username,
                Name = info.user?.DisplayName ?? crewMember.Name,
                Description = info.user?.Email,
                OrganizationIDs = info.organizationId ?? new List<int>(),
                Role = new Role { Name = role.Key },
                RoleKeyValue = role.Value,
                UserObject = crewMember,
                TenantID = auth.TenantId,
                AuthenticationExpiresLocal = auth.ExpiresOn.LocalDateTime
            };
            await apiService.ConfigEndpoint.GetConfigByOrganizationID(App.user.OrganizationIDs.FirstOrDefault());
            ServiceHelper.GetService<SettingsViewModel>().SelectedUserRole = role.Value;
            // Setting the crew member stores App.user in the "user" preference for the next start.
            mainPageViewModel.CrewMember = crewMember;
            mainPageViewModel.StartUITimer();
            await App.AddFlyoutMenusDetails();
#if ANDROID
            if (role.Value == UserInfo.unitRole.Value)
                MainActivity.StartBackgroundServices();
            else if (role.Value == UserInfo.crewRole.Value && Preferences.Get("UseAutoRouteEstimation", false))
                MainActivity.StartArriveEstimationService();
#endif
            await App.LogInfo($"Kirjautuminen: {App.user.Username} ({role.Value})");
            return true;
        }
        catch (MsalException ex)
        {
            await App.LogException(ex, Strings.Problem, Strings.ProblemLoggingInTryAgainContactSupport);
            return false;
        }
        catch (HttpRequestException ex)
        {
            await App.LogException(ex, Strings.Problem, ex.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? Strings.UnauthorizedContactSupport : Strings.CantConnectToServerTryAgainContactSupport);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> CheckDoNotDisturbBypass()
    {
#if ANDROID
        Android.App.Activity instance = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        Android.App.NotificationManager notificationManager = (Android.App.NotificationManager)instance.GetSystemService(Android.Content.Context.NotificationService);
        // Without this access, alerts cannot bypass Do Not Disturb. The prompt appears only while
        // access is missing.
        if (!notificationManager.IsNotificationPolicyAccessGranted)
        {
            var result = await Shell.Current.DisplayAlert(Strings.NeedsPermission, Strings.PermissionTextForBypassDoNotDisturb, Strings.Settings, Strings.Cancel);
            if (result)
            {
                var intent = new Android.Content.Intent(Android.Provider.Settings.ActionNotificationPolicyAccessSettings);
                // The request code lets MainActivity recognise the result when the user comes back
                // from the settings screen.
                instance.StartActivityForResult(intent, MainActivity.REQUEST_DONOTDISTURB_BYPASS);
            }
        }
        // Starting the settings screen returns at once, so this reads the access state before the
        // user can change it. A grant made there only shows up on a later call.
        return notificationManager.IsNotificationPolicyAccessGranted;
#else
        return false;
#endif
    }
    
    async Task GoToMainPageAsync(CrewMember crewMember)
    {
        // A null crew member leaves the user on the login screen without any notice.
        if (crewMember == null)
            return;
        // The key "CrewMember" must match the name the main page reads its navigation parameter
        // by. Navigation is animated.
        await Shell.Current.GoToAsync($"{nameof(MainPage)}", true,
              new Dictionary<string, object>
              {
                    {"CrewMember", crewMember }
              });
    }

    [RelayCommand]
    async Task ForgotPassword() => await Shell.Current.DisplayAlert("Huomio", "Toimintoa ei ole vielä toteutettu", "OK");
}
