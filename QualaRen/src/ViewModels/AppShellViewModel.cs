using CommunityToolkit.Mvvm.Input;
using MAUI.MSALClient;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using QualaRen.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QualaRen.ViewModels
{
    public partial class AppShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only through the constructor; when it is null, sign-out skips the server unregister
        /// and logout steps but still clears the local state.
        /// </summary>
        private APIService apiService;

        /// <summary>
        /// This action is called when user is signing-out. 
        /// This action is used in MainPageViewModel to clean up SignalR connection. 
        /// </summary>
        public event Action<UserInfo> OnUserSigningOut;

        public AppShellViewModel(APIService apiService) 
        {
            this.apiService = apiService;
        }

 
        /// <summary>
        /// In this method user is signed-out from the application
        /// In this case it is means that
        /// 1) user is set to null
        /// 2) client(app) is removed from server
        /// 3) user is signed-out from AzureAd
        /// 4) user initial preferences are cleared from preferences
        /// </summary>
        /// <returns></returns>
        [RelayCommand]
        public async Task SignOut()
        {
            try
            {
                IsBusy = true;
                await App.LogInfo("Signing out", true);

                // Raised before App.user is cleared so handlers still receive the signing-out user
                // rather than null.
                OnUserSigningOut?.Invoke(App.user);

                //set rescue user to null 
                App.user = null;

                if (apiService !=null)
                {
                    // Server cleanup has its own catch so a network failure still lets the Azure
                    // AD sign-out, preference removal and navigation run.
                    try
                    {
                        // An empty token means this device never stored one, so there is nothing
                        // to unregister.
                        string deviceToken = Microsoft.Maui.Storage.Preferences.Get("DeviceToken", string.Empty);
                        if (!string.IsNullOrEmpty(deviceToken))
                        {
                            //stop receiving FireBase notifications
                            await apiService.NotificationRegisterEndpoint.UnregisterAsync(deviceToken);
                        }

                        //clean up the cookies
                        //logout "POST" request is sent to server, server will clear the cookies client has and client will receive new expired cookies
                        await apiService.UserEndpoint.LogoutAsync();
                    }
                    catch (Exception exp)
                    {
                        await App.LogException(exp, Strings.Problem, Strings.ProblemSigningOut); // logging this, but don't let that end the signout process
                    }
                }


                //user has logged in to this app with AzureAd
                //sign user out AzureAD too
                await PublicClientSingleton.Instance.SignOutAsync();


                //remove preference user
                if (Microsoft.Maui.Storage.Preferences.ContainsKey("user"))
                {
                    // Removing the stored user means the loading page finds no saved details at
                    // the next startup and goes to the login page.
                    Microsoft.Maui.Storage.Preferences.Remove("user");
                }

                //remove default unit
                if (Microsoft.Maui.Storage.Preferences.ContainsKey("DefaultUnit"))
                {
                    Microsoft.Maui.Storage.Preferences.Remove("DefaultUnit");
                    // DefaultUnitID is only removed when DefaultUnit exists; the code treats the
                    // two keys as a pair.
                    Microsoft.Maui.Storage.Preferences.Remove("DefaultUnitID");
                }

                // The absolute route replaces the navigation stack, so back navigation cannot
                // return to pages of the signed-out user.
                await Shell.Current.GoToAsync("//LoginPage");
            }
            catch (Exception exp)
            {
                // Any failure here ends sign-out early, so later steps such as preference removal
                // or navigation may not have run.
                await App.LogException(exp, Strings.Problem, Strings.ProblemSigningOut);
            }
            finally 
            {
                // Runs on every path so the busy state never sticks after an error.
                IsBusy = false;
            }
        }
    }
}
