using CommunityToolkit.Mvvm.ComponentModel;
using MAUI.MSALClient;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using QualaRen.View;
using Newtonsoft.Json;

namespace QualaRen.ViewModels
{
    public partial class LoadingPageViewModel : BaseViewModel
    {
        LoginViewModel loginViewModel;

        [ObservableProperty]
        UserInfo userData;


        public LoadingPageViewModel(LoginViewModel loginViewModel)
        {
            this.loginViewModel = loginViewModel;
            // Started from the constructor without awaiting, so navigation happens after the view
            // model is built and its exceptions are not observed here.
            CheckUserLoginDetails();
        }

        private async void CheckUserLoginDetails()
        {
            string? userString = string.Empty;
            // Read before the stored user is checked so a user saved under another tenant can be
            // rejected.
            var azureTenant = PublicClientSingleton.Instance.MSALClientHelper.AzureADConfig.TenantId;

            //Check preference if user exist with stored userData

            if (Microsoft.Maui.Storage.Preferences.ContainsKey("user"))
            {
                userString = Microsoft.Maui.Storage.Preferences.Get("user", "");
                if (!string.IsNullOrWhiteSpace(userString))
                {
                    this.UserData = JsonConvert.DeserializeObject<UserInfo>(userString);
                    // A stored user with no tenant ID is still accepted; only a differing tenant
                    // forces a new sign-in.
                    if (!string.IsNullOrWhiteSpace(UserData.TenantID) && UserData.TenantID != azureTenant)
                    {
                        // the previous user's tenantid doesn't match the one from the appsettings, force user relogin 
                        UserData = null;
                    }
                }
            }

            if (UserData == null)
            {
                if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
                {
                    // On Windows the navigation is queued on the dispatcher instead of running
                    // directly.
                    Shell.Current.Dispatcher.Dispatch(async () =>
                    {
                        // this must be done or the app will crash on windows when we arrive here when uri opened the app 
                        await Shell.Current.GoToAsync("//LoginPage");
                    });
                }
                else
                {
                    await Shell.Current.GoToAsync("//LoginPage");
                }
            }
            else
            {
                IsBusy = true;
                // With no login view model, a stored user leaves the app on this page without
                // navigation.
                if (loginViewModel != null)
                {
                    //login with old credentials
                    bool success = await loginViewModel.Login(UserData);
                    if (!success)
                    {
                        // Clears App.user so a failed automatic sign-in leaves no user behind
                        // before going to the login page.
                        App.user = null;

                        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
                        {
                            Shell.Current.Dispatcher.Dispatch(async () =>
                            {
                                // this must be done or the app will crash on windows when we arrive here when uri opened the app 
                                await Shell.Current.GoToAsync("//LoginPage");
                            });
                        }
                        else
                        {
                            await Shell.Current.GoToAsync("//LoginPage");
                        }
                    }
                }
                // Skipped if Login throws, because this method has no try/finally.
                IsBusy = false;
            }
        }
    }
}
