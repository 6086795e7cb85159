/*
 * Holds observable user info and a station collection for binding, plus a generated SignOut
 * command that passes sign-out to the AppShellViewModel resolved through ServiceHelper.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Helpers;
using QualaRen.Models;
using System.Collections.ObjectModel;

namespace QualaRen.ViewModels
{
    public partial class UserProfileViewModel : BaseViewModel
    {
        [ObservableProperty]
        private QualaRen.Models.UserInfo userData;

        [ObservableProperty]
        private ObservableCollection<Station> myStations = new ObservableCollection<Station>();

        public UserProfileViewModel()
        {

        }

        [RelayCommand]
        public async Task SignOut()
        {
            // If no AppShellViewModel can be resolved, the command does nothing.
            var appShell = ServiceHelper.GetService<AppShellViewModel>();
            if (appShell is not null)
                await appShell.SignOut();
        }
    }
}
