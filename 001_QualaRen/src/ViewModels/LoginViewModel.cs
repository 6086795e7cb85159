using ActDataModels.Models;
using ActDataModels.TalentLinkDataModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Controls;
using QualaRen.Driving;
using QualaRen.Models;
using QualaRen.Notificatons;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using QualaRen.Views;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System.Net.Http.Json;
using static QualaRen.Views.MainPage;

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

    public async Task<bool> CheckDoNotDisturbBypass()
    {
        Android.App.Activity instance = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
        Android.App.NotificationManager notificationManager = (Android.App.NotificationManager)instance.GetSystemService(Android.Content.Context.NotificationService);
        // Without this access, alerts cannot bypass Do Not Disturb. The prompt appears only while
        // access is missing.
        if (!notificationManager.IsNotificationPolicyAccessGranted)
        {
            var ok = Strings.Settings;
            var result = await Shell.Current.DisplayAlert(Strings.NeedsPermission, Strings.PermissionTextForBypassDoNotDisturb, ok, Strings.Cancel);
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
