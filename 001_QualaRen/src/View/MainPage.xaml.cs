using CommunityToolkit.Mvvm.Messaging;
using QualaRen.Helpers;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.ViewModels;

namespace QualaRen.View
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Kept so the page can react to changes of UseAutoRouteEstimation in SettingsViewModel, a
        /// separate view model from the one bound to the page.
        /// </summary>
        SettingsViewModel _settingsViewModel;

        private bool isRequestTrackingMessageShown;

        /// <summary>
        /// Remembers each station expander's open or closed state for the life of this page, so the
        /// state survives when the list rebuilds its items. A key is the station Id plus a group
        /// suffix ("Asemalla", "Matkalla" or "Kieltäytyneet"), so one station has up to three
        /// entries. For example, station 7 in the "Matkalla" group uses the key "7Matkalla".
        /// </summary>
        private Dictionary<String, Boolean> expanderExpandStates = new Dictionary<string, bool>();

        public MainPage(MainPageViewModel viewModel, SettingsViewModel settingsViewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            _settingsViewModel = settingsViewModel;

            Appearing += MainPage_Appearing;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            LocalizationResourceManager.Instance.PropertyChanged += LocalizationResourceManager_PropertyChanged;
            settingsViewModel.PropertyChanged += SettingsViewModel_PropertyChanged;

            WeakReferenceMessenger.Default.Register<PushNotificationReceived>(this, (r, m) => {
                var value = m.Value;

                NavigateToPage();
            });

            // Handles a "NavigateTo" preference that is already set when the page is built, for
            // example when the app was started from a notification, without waiting for the page
            // to appear.
            NavigateToPage();

            lblAutoRouteInUse.IsVisible = viewModel.IsAutoRouteEstimationInUse;

            // Need to trigger displaying borderEnrollmentInfo otherwise it stays in collapsed state
            ViewModel_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("EnrollmentInfo2"));
        }

        private void SettingsViewModel_PropertyChanged(System.Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = BindingContext as MainPageViewModel;
            if(vm != null)
            {
                if (e.PropertyName == "UseAutoRouteEstimation")
                {
                    // The auto arrival-time label replaces the "auto route in use" label only once
                    // the user has enrolled. Before that, only the hint label follows the setting.
                    if (vm.EnrollmentInfo2 == Strings.IHaveEnrolled)
                    {
                        lblAutoArrivalTimeMinutes.IsVisible = vm.IsAutoRouteEstimationInUse;
                        lblAutoRouteInUse.IsVisible = false;
                    }
                    else
                    {

                        lblAutoRouteInUse.IsVisible = vm.IsAutoRouteEstimationInUse;
                    }
                }
            }
        }

        private void LocalizationResourceManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = BindingContext as MainPageViewModel;
            if (vm != null)
            {
                // Update property that is related to language in MainPageViewModel
                lblArrivalTimeMinutes.Text = String.Format(Strings.SettingArrivalTimeTo, vm.ArrivalTimeMinutes);
                lblAutoArrivalTimeMinutes.Text = String.Format(Strings.SettedAutoArrivalTimeTo, vm.ArrivalTimeMinutes);
            }
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = BindingContext as MainPageViewModel;
            if (vm != null)
            {
                if (e.PropertyName == "ArrivalTimeMinutes")
                {
                    lblArrivalTimeMinutes.Text = String.Format(Strings.SettingArrivalTimeTo, vm.ArrivalTimeMinutes);
                    lblAutoArrivalTimeMinutes.Text = String.Format(Strings.SettedAutoArrivalTimeTo, vm.ArrivalTimeMinutes);
                }
                else if (e.PropertyName == "UserData")
                {
                    
                    // A null UserData hides the enrollment box as well as the UNIT role. This
                    // check compares RoleKeyValue exactly, while MainPage_Appearing uses Contains
                    // on the role name, so the two can disagree about the same user.
                    if (vm.UserData == null || vm.UserData.RoleKeyValue == "UNIT")
                    {
                        brdEnrollment.IsVisible = false;
                    }
                    else
                    {
                        
                        brdEnrollment.IsVisible = true;
                    }
                }
                else if (e.PropertyName == "EnrollmentInfo2")
                {
                    // Start from the not-enrolled layout. Only the IHaveEnrolled branch below
                    // shows the auto arrival time. The hint label is turned on but never off here,
                    // so only the enrolled branch hides it.
                    lblAutoArrivalTimeMinutes.IsVisible = false;
                    if (vm.IsAutoRouteEstimationInUse)
                    {
                        lblAutoRouteInUse.IsVisible = true;
                    }
                    // Gray is the fallback for any status text that matches none of the branches
                    // below, and for the case where a colour resource key is missing from the app
                    // resources.
                    Color color = Colors.Gray;
                    // Statuses are matched by comparing against localized strings. After a
                    // language change, the current EnrollmentInfo2 has to be in the new language,
                    // or the stroke falls back to gray.
                    if(vm.EnrollmentInfo2 == Strings.YouHaveNotYetEnrolled)
                    {
                        object gray;
                        if (Application.Current.Resources.TryGetValue("LanreviaGrayMain", out gray))
                        {
                            color = (Color)gray;
                        }
                    }
                    else if (vm.EnrollmentInfo2 == Strings.IHaveEnrolled)
                    {
                        object yellow;
                        if (Application.Current.Resources.TryGetValue("LanreviaYellowStatus", out yellow))
                        {
                            color = (Color)yellow;
                        }
                        if (vm.IsAutoRouteEstimationInUse)
                        {
                            lblAutoArrivalTimeMinutes.IsVisible = true;
                            lblAutoRouteInUse.IsVisible = false;
                        }
                    }
                    else if (vm.EnrollmentInfo2 == Strings.AtStation)
                    {
                        object green;
                        if (Application.Current.Resources.TryGetValue("LanreviaGreenStatus", out green))
                        {
                            color = (Color)green;
                        }
                    }
                    else if (vm.EnrollmentInfo2 == Strings.EnrollingNo)
                    {
                        object red;
                        if (Application.Current.Resources.TryGetValue("LanreviaRedReservedStatus", out red))
                        {
                            color = (Color)red;
                        }
                    }

                    borderEnrollmentInfo.Stroke = color;
                }
            }
        }

        private void NavigateToPage()
        {
            // Reuses the Appearing handler so that a push notification arriving while the page is
            // already shown is routed the same way as a page that appears.
            MainPage_Appearing(this, new EventArgs());
        }

        private async void MainPage_Appearing(object sender, EventArgs e)
        {
            try
            {
                // Navigate to Survey, if surveyBtn pushnotification intent
                if(Preferences.ContainsKey("NavigateTo"))
                {
                    // "Survey" and "SettingsPage" keep the key during navigation. The finally
                    // block removes it in every case, so each intent is handled at most once.
                    var cameFrom = Preferences.Get("NavigateTo", null);
                    if(cameFrom == "Survey") 
                    {
                        // App.user is read here without a null check. A null user throws here, and
                        // the exception goes to the catch block.
                        if (App.user.Role.Name == UserInfo.staffRole.Key)
                        {
                            await Shell.Current.GoToAsync($"//SurveyPage");
                        }
                        else
                        {
                            await Shell.Current.GoToAsync($"//SurveyPage", true);
                        }
                    }
                    else if (cameFrom == "Mission") 
                    {
                        // Removed before the refresh so that a re-entrant Appearing raised during
                        // the await does not refresh a second time.
                        Preferences.Remove("NavigateTo");
                        var viewModel = BindingContext as MainPageViewModel;
                        if(viewModel != null)
                        {
                            await viewModel.RefreshData();
                        }
                    }
                    else if (cameFrom == "SettingsPage")
                    {
                        await Shell.Current.GoToAsync($"//SettingsPage");
                    }
                }

                // UNIT-role devices keep the screen on and never show the enrollment box. The
                // visibility is not touched while no user is signed in.
                if(App.user != null && App.user.Role.Name.Contains(UserInfo.unitRole.Key))
                {
                    DeviceDisplay.Current.KeepScreenOn = true;
                    brdEnrollment.IsVisible = false;
                }
                else
                {
                    if(App.user != null)
                        brdEnrollment.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                // The handler is async void, so an exception that escapes would not return to the
                // caller. It is logged here instead.
                await App.LogException(ex, "Error", "", "OK");
            }
            finally
            {
                // Runs even after an error, so a failing navigation does not repeat each time the
                // page appears.
                if (Preferences.ContainsKey("NavigateTo"))
                {
                    Preferences.Remove("NavigateTo");
                }
            }
        }

        private void expanderAsemalla_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == "IsExpanded")
            {
                CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;
                
            }
        }

        private void expanderAsemalla_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
        {
            // Unused. The cast still throws if BindingContext is not a MainPageViewModel.
            var tc = (MainPageViewModel)this.BindingContext;

            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;

            // Only expanders bound to a Station are tracked. Any other binding context is ignored.
            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                if(expanderExpandStates.ContainsKey(station.Id.ToString() + "Asemalla"))
                {
                    expanderExpandStates[station.Id.ToString() + "Asemalla"] = expander.IsExpanded;
                }
                else
                {
                    expanderExpandStates.Add(station.Id.ToString() + "Asemalla", expander.IsExpanded);
                }
            }
        }

        private void expanderAsemalla_Loaded(object sender, EventArgs e)
        {
            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;
            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                // Expanders without a stored entry keep their XAML default. State is only recorded
                // once the user has toggled that expander.
                if (expanderExpandStates.ContainsKey(station.Id.ToString() + "Asemalla"))
                {
                    expander.IsExpanded = expanderExpandStates[station.Id.ToString() + "Asemalla"];
                }
            }
        }

        private void expanderMatkalla_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
        {
            var tc = (MainPageViewModel)this.BindingContext;

            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;

            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                if (expanderExpandStates.ContainsKey(station.Id.ToString() + "Matkalla"))
                {
                    expanderExpandStates[station.Id.ToString() + "Matkalla"] = expander.IsExpanded;
                }
                else
                {
                    expanderExpandStates.Add(station.Id.ToString() + "Matkalla", expander.IsExpanded);
                }
            }
        }

        private void expanderMatkalla_Loaded(object sender, EventArgs e)
        {
            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;
            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                if (expanderExpandStates.ContainsKey(station.Id.ToString() + "Matkalla"))
                {
                    expander.IsExpanded = expanderExpandStates[station.Id.ToString() + "Matkalla"];
                }
            }
        }

        private void expanderKieltäytyneet_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
        {
            var tc = (MainPageViewModel)this.BindingContext;

            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;

            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                if (expanderExpandStates.ContainsKey(station.Id.ToString() + "Kieltäytyneet"))
                {
                    expanderExpandStates[station.Id.ToString() + "Kieltäytyneet"] = expander.IsExpanded;
                }
                else
                {
                    expanderExpandStates.Add(station.Id.ToString() + "Kieltäytyneet", expander.IsExpanded);
                }
            }
        }

        private void expanderKieltäytyneet_Loaded(object sender, EventArgs e)
        {
            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;
            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                if (expanderExpandStates.ContainsKey(station.Id.ToString() + "Kieltäytyneet"))
                {
                    expander.IsExpanded = expanderExpandStates[station.Id.ToString() + "Kieltäytyneet"];
                }
            }
        }
    }
}
