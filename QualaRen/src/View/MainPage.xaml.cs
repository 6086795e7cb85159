/*
 * Builds the main page in code, binds it to MainPageViewModel, and keeps the enrollment labels and
 * border in step with three event sources: the page view model, SettingsViewModel and
 * LocalizationResourceManager. Startup, the Appearing event and PushNotificationReceived messages
 * all pass through MainPage_Appearing. That method acts on the "NavigateTo" preference and then
 * removes it. Each station item comes from StationTemplate, which builds three expander sections
 * and wires them to page handlers. Those handlers store each expander's state in
 * expanderExpandStates and restore it when the expander loads again. InitializeComponent has to
 * run first, because every handler reads the control fields it assigns.
 */
using CommunityToolkit.Mvvm.Messaging;
using QualaRen.Helpers;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.ViewModels;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Languages = QualaRen.Resources.Languages;
using CommunityToolkit.Maui.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Internals;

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

        /// <summary>
        /// Both view models arrive by constructor injection. Only viewModel becomes the binding
        /// context, while settingsViewModel is kept just so the page can listen to it.
        /// </summary>
        public MainPage(MainPageViewModel viewModel, SettingsViewModel settingsViewModel)
        {
            // Assigns brdEnrollment, the labels and the other control fields. The event handlers
            // and the direct calls later in this constructor all need them, so nothing that
            // touches a control may move above this call.
            InitializeComponent();
            // Every binding created in InitializeComponent resolves against this context, and each
            // handler gets the view model back through "BindingContext as MainPageViewModel".
            BindingContext = viewModel;
            _settingsViewModel = settingsViewModel;

            Appearing += MainPage_Appearing;
            // Every change on the page view model goes to one handler. That handler dispatches on
            // the property name string.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // The arrival-time bindings received their format strings once, when the page was
            // built. A language switch therefore has to rewrite those two labels in code, and this
            // handler does that.
            LocalizationResourceManager.Instance.PropertyChanged += LocalizationResourceManager_PropertyChanged;
            settingsViewModel.PropertyChanged += SettingsViewModel_PropertyChanged;

            // The message content is not used. Any push notification reruns the same "NavigateTo"
            // check that the page runs when it appears.
            WeakReferenceMessenger.Default.Register<PushNotificationReceived>(this, (r, m) => {
                NavigateToPage();
            });

            // Handles a "NavigateTo" preference that is already set when the page is built, for
            // example when the app was started from a notification, without waiting for the page
            // to appear.
            NavigateToPage();

            // Sets the starting state. The settings handler only reacts to later changes, so
            // without this line the hint label would keep the visibility given at construction
            // until the setting changed.
            lblAutoRouteInUse.IsVisible = viewModel.IsAutoRouteEstimationInUse;

            // Need to trigger displaying borderEnrollmentInfo otherwise it stays in collapsed state
            ViewModel_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("EnrollmentInfo2"));
        }

        /// <summary>
        /// The setting's name is read from settingsViewModel's event, but the value comes from the
        /// page view model. This relies on MainPageViewModel.IsAutoRouteEstimationInUse already
        /// matching the new setting by the time this event is raised.
        /// </summary>
        private void SettingsViewModel_PropertyChanged(System.Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = BindingContext as MainPageViewModel;
            if(vm != null)
            {
                // Every other settings property is ignored here.
                if (e.PropertyName == "UseAutoRouteEstimation")
                {
                    // The auto arrival-time label replaces the "auto route in use" label only once
                    // the user has enrolled. Before that, only the hint label follows the setting.
                    if (vm.EnrollmentInfo2 == Strings.IHaveEnrolled)
                    {
                        // Once the user has enrolled, the auto arrival line follows the setting,
                        // and the "in use" hint is always hidden.
                        lblAutoArrivalTimeMinutes.IsVisible = vm.IsAutoRouteEstimationInUse;
                        lblAutoRouteInUse.IsVisible = false;
                    }
                    else
                    {

                        // Before enrollment the hint follows the setting both ways, and
                        // lblAutoArrivalTimeMinutes is left as it was.
                        lblAutoRouteInUse.IsVisible = vm.IsAutoRouteEstimationInUse;
                    }
                }
            }
        }

        /// <summary>
        /// The property name is not checked. SetCulture raises the event with a null name, and this
        /// handler rewrites both labels on any change.
        /// </summary>
        private void LocalizationResourceManager_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = BindingContext as MainPageViewModel;
            if (vm != null)
            {
                // Update property that is related to language in MainPageViewModel
                lblArrivalTimeMinutes.Text = String.Format(Strings.SettingArrivalTimeTo, vm.ArrivalTimeMinutes);
                // Both labels format the same ArrivalTimeMinutes value and differ only in the
                // localized format string.
                lblAutoArrivalTimeMinutes.Text = String.Format(Strings.SettedAutoArrivalTimeTo, vm.ArrivalTimeMinutes);
            }
        }

        /// <summary>
        /// Runs for every view model change and once from the constructor with "EnrollmentInfo2".
        /// Any other property name falls through without effect.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = BindingContext as MainPageViewModel;
            if (vm != null)
            {
                // With ArrivalTimeMinutes at 15, for example, String.Format puts 15 into each
                // localized format, and each label shows its own sentence with that number.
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
                        // Hidden for the UNIT role and when there is no user data.
                        brdEnrollment.IsVisible = false;
                    }
                    else
                    {
                        
                        // Any other role shows the box.
                        brdEnrollment.IsVisible = true;
                    }
                }
                else if (e.PropertyName == "EnrollmentInfo2")
                {
                    // Start from the not-enrolled layout. Only the IHaveEnrolled branch below
                    // shows the auto arrival time. The hint label is turned on but never off here,
                    // so only the enrolled branch hides it.
                    lblAutoArrivalTimeMinutes.IsVisible = false;
                    // When auto estimation is on, the hint is shown before the status is checked.
                    // The enrolled branch below may then swap it for the arrival label.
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
                        // The resource is looked up on every status change and not cached. A key
                        // missing from the app resources leaves the gray fallback in place.
                        object gray;
                        if (Application.Current.Resources.TryGetValue("LanreviaGrayMain", out gray))
                        {
                            color = (Color)gray;
                        }
                    }
                    else if (vm.EnrollmentInfo2 == Strings.IHaveEnrolled)
                    {
                        object yellow;
                        // Used for the enrolled status, the one state that also changes the
                        // arrival labels.
                        if (Application.Current.Resources.TryGetValue("LanreviaYellowStatus", out yellow))
                        {
                            color = (Color)yellow;
                        }
                        // When auto estimation is off, the enrolled state only changes the colour
                        // and leaves both labels as they were set above.
                        if (vm.IsAutoRouteEstimationInUse)
                        {
                            lblAutoArrivalTimeMinutes.IsVisible = true;
                            lblAutoRouteInUse.IsVisible = false;
                        }
                    }
                    else if (vm.EnrollmentInfo2 == Strings.AtStation)
                    {
                        // Used for the at-station status.
                        object green;
                        if (Application.Current.Resources.TryGetValue("LanreviaGreenStatus", out green))
                        {
                            color = (Color)green;
                        }
                    }
                    else if (vm.EnrollmentInfo2 == Strings.EnrollingNo)
                    {
                        // Used for the declined status, which is matched against the localized
                        // EnrollingNo text.
                        object red;
                        if (Application.Current.Resources.TryGetValue("LanreviaRedReservedStatus", out red))
                        {
                            color = (Color)red;
                        }
                    }

                    // The stroke is assigned once, after all branches, so exactly one colour
                    // applies for each status change.
                    borderEnrollmentInfo.Stroke = color;
                }
            }
        }

        /// <summary>
        /// Also called from the constructor and from the push message handler. Neither caller has a
        /// real Appearing event, so a fresh EventArgs stands in for it.
        /// </summary>
        private void NavigateToPage()
        {
            // Reuses the Appearing handler so that a push notification arriving while the page is
            // already shown is routed the same way as a page that appears.
            MainPage_Appearing(this, new EventArgs());
        }

        /// <summary>
        /// Runs on every appearance. It sends the user at most one place from the "NavigateTo"
        /// preference and then sets the enrollment box and screen-on state from App.user's role.
        /// </summary>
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
                    // Values other than "Survey", "Mission" and "SettingsPage" cause no
                    // navigation, but the finally block still removes them.
                    if(cameFrom == "Survey") 
                    {
                        // App.user is read here without a null check. A null user throws here, and
                        // the exception goes to the catch block.
                        if (App.user.Role.Name == UserInfo.staffRole.Key)
                        {
                            // Staff users get the call without the animate argument, and everyone
                            // else passes true. Only the staff role compares the role name with
                            // equality.
                            await Shell.Current.GoToAsync($"//SurveyPage");
                        }
                        else
                        {
                            // An absolute "//" route switches to the shell item instead of pushing
                            // it on the current stack.
                            await Shell.Current.GoToAsync($"//SurveyPage", true);
                        }
                    }
                    else if (cameFrom == "Mission") 
                    {
                        // Removed before the refresh so that a re-entrant Appearing raised during
                        // the await does not refresh a second time.
                        Preferences.Remove("NavigateTo");
                        // Without a MainPageViewModel binding context, the refresh is skipped and
                        // the key stays removed.
                        var viewModel = BindingContext as MainPageViewModel;
                        if(viewModel != null)
                        {
                            // Reloads the data so that a mission named in the notification shows
                            // up at once.
                            await viewModel.RefreshData();
                        }
                    }
                    else if (cameFrom == "SettingsPage")
                    {
                        // Like "Survey", this key is removed only by the finally block, after the
                        // navigation finishes.
                        await Shell.Current.GoToAsync($"//SettingsPage");
                    }
                }

                // UNIT-role devices keep the screen on and never show the enrollment box. The
                // visibility is not touched while no user is signed in.
                if(App.user != null && App.user.Role.Name.Contains(UserInfo.unitRole.Key))
                {
                    // Nothing in this page switches KeepScreenOn back off.
                    DeviceDisplay.Current.KeepScreenOn = true;
                    brdEnrollment.IsVisible = false;
                }
                else
                {
                    // A null user leaves the box as it was. The box starts hidden from
                    // InitializeComponent, unless the UserData handler has already changed it.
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
                    // Checked first, so an already removed key (the "Mission" case) is not removed
                    // a second time.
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

        /// <summary>
        /// Stores the new state under the station Id plus "Asemalla". Any sender that is not an
        /// Expander makes the cast throw.
        /// </summary>
        private void expanderAsemalla_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
        {
            CommunityToolkit.Maui.Views.Expander expander = (CommunityToolkit.Maui.Views.Expander)sender;

            // Only expanders bound to a Station are tracked. Any other binding context is ignored.
            if (expander.BindingContext is Station)
            {
                var station = (Station)expander.BindingContext;
                // The Contains check picks between updating and adding, so a repeated event for
                // the same station never adds a duplicate key.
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

        /// <summary>
        /// Runs each time the expander loads, including when the bindable layout rebuilds a station
        /// item.
        /// </summary>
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
                    // Assigning IsExpanded may raise ExpandedChanged again. In that case the
                    // handler above writes back the same value, so the stored state is unchanged.
                    expander.IsExpanded = expanderExpandStates[station.Id.ToString() + "Asemalla"];
                }
            }
        }

        /// <summary>
        /// Same as the at-station handler but with the "Matkalla" suffix, so the on-the-way section
        /// of a station is tracked apart from its other two sections.
        /// </summary>
        private void expanderMatkalla_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
        {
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

        /// <summary>
        /// Restores the on-the-way section from its "Matkalla" key, if one has been stored.
        /// </summary>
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

        /// <summary>
        /// Same pattern with the "Kieltäytyneet" suffix, for the declined section.
        /// </summary>
        private void expanderKieltäytyneet_ExpandedChanged(object sender, CommunityToolkit.Maui.Core.ExpandedChangedEventArgs e)
        {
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

        /// <summary>
        /// Restores the declined section from its "Kieltäytyneet" key, if one has been stored.
        /// </summary>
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


        /// <summary>
        /// These fields are set only in InitializeComponent, and the page handlers read them
        /// afterwards.
        /// </summary>
        Border brdEnrollment;
        Border borderEnrollmentInfo;
        Label lblArrivalTimeMinutes;
        Label lblAutoArrivalTimeMinutes;
        Label lblAutoRouteInUse;
        /// <summary>
        /// Holds the station list, whose bindable layout creates one StationTemplate grid for each
        /// item of MyStations.
        /// </summary>
        StackLayout StationsLayout;
        DataTemplate StationDataTemplate;


        #region Layout
        /// <summary>
        /// Builds the visual tree in code. The main grid's rows, top to bottom, are enrollment,
        /// missions, stations and footer, and the busy indicator overlays the first three rows. The
        /// enrollment border starts hidden until a handler shows it. Command parameters, binding
        /// paths and resource keys are plain strings, so a misspelled name fails without warning
        /// rather than at compile time.
        /// </summary>
        void InitializeComponent()
        {
            Shell.SetNavBarIsVisible(this, false);
            Title = "QualaRen";

            // Enrollment section
            var availabilityIcon = new Label
            {
                FontFamily = "MaterialDesignIcons",
                Text = "\uDB80\uDC9F",
                FontSize = 50
            };
            Grid.SetRow(availabilityIcon, 0);
            Grid.SetColumn(availabilityIcon, 1);
            availabilityIcon.SetAppThemeColor(Label.TextColorProperty, ResourceColor("LanreviaBlueMain"), ResourceColor("LanreviaBlueMainLight"));
            availabilityIcon.Triggers.Add(CreateTrigger<Label>("IsAvailable", "True", Label.TextProperty, "\uDB80\uDC9F"));
            availabilityIcon.Triggers.Add(CreateTrigger<Label>("IsAvailable", "False", Label.TextProperty, "\uDB80\uDF77"));

            var enrollmentInfo1 = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Style = (Style)FindResource("LabelSemibold")
            };
            Grid.SetRow(enrollmentInfo1, 1);
            Grid.SetColumnSpan(enrollmentInfo1, 3);
            enrollmentInfo1.SetBinding(Label.TextProperty, "EnrollmentInfo1");

            var enrollmentInfo2 = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(enrollmentInfo2, 2);
            Grid.SetColumnSpan(enrollmentInfo2, 3);
            enrollmentInfo2.SetBinding(Label.TextProperty, "EnrollmentInfo2");

            borderEnrollmentInfo = new Border { Content = enrollmentInfo2 };
            Grid.SetRow(borderEnrollmentInfo, 2);
            Grid.SetColumnSpan(borderEnrollmentInfo, 3);

            var enrollmentInfo3 = new Label { HorizontalTextAlignment = TextAlignment.Center };
            Grid.SetRow(enrollmentInfo3, 3);
            Grid.SetColumnSpan(enrollmentInfo3, 3);
            enrollmentInfo3.SetBinding(Label.TextProperty, "EnrollmentInfo3");

            var acceptButton = new Button
            {
                Margin = new Thickness(5, 0, 0, 0),
                BackgroundColor = ResourceColor("LanreviaBlueSelected"),
                CommandParameter = "Ilmoittauduin saapuvaksi"
            };
            Grid.SetColumn(acceptButton, 0);
            Grid.SetRow(acceptButton, 0);
            acceptButton.SetBinding(VisualElement.IsEnabledProperty, "IsAvailable");
            acceptButton.SetBinding(Button.TextProperty, Translate("EnrollingYes"));
            acceptButton.SetBinding(Button.CommandProperty, "SendEnrollmentCommand");

            var declineButton = new Button
            {
                Margin = new Thickness(0, 0, 5, 0),
                BackgroundColor = ResourceColor("LanreviaRedError"),
                CommandParameter = "Kieltäydyn"
            };
            Grid.SetColumn(declineButton, 1);
            Grid.SetRow(declineButton, 0);
            declineButton.SetBinding(VisualElement.IsEnabledProperty, "IsAvailable");
            declineButton.SetBinding(Button.TextProperty, Translate("EnrollingNo"));
            declineButton.SetBinding(Button.CommandProperty, "SendEnrollmentCommand");

            var answerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto)),
                ColumnSpacing = 5,
                RowSpacing = 3
            };
            Grid.SetRow(answerGrid, 4);
            Grid.SetColumnSpan(answerGrid, 3);
            answerGrid.Children.Add(acceptButton);
            answerGrid.Children.Add(declineButton);

            var enrollmentGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                ColumnSpacing = 5,
                RowSpacing = 3
            };
            enrollmentGrid.Children.Add(availabilityIcon);
            enrollmentGrid.Children.Add(enrollmentInfo1);
            enrollmentGrid.Children.Add(borderEnrollmentInfo);
            enrollmentGrid.Children.Add(enrollmentInfo3);
            enrollmentGrid.Children.Add(answerGrid);

            lblArrivalTimeMinutes = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10),
                FontAttributes = FontAttributes.Bold
            };
            lblArrivalTimeMinutes.SetBinding(Label.TextProperty, new Binding("ArrivalTimeMinutes", stringFormat: Languages.Strings.SettingArrivalTimeTo));
            lblArrivalTimeMinutes.SetBinding(VisualElement.IsVisibleProperty, "IsAutoRouteEstimationDisabled");

            lblAutoArrivalTimeMinutes = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10),
                FontAttributes = FontAttributes.Bold
            };
            lblAutoArrivalTimeMinutes.SetBinding(Label.TextProperty, new Binding("ArrivalTimeMinutes", stringFormat: Languages.Strings.SettedAutoArrivalTimeTo));

            lblAutoRouteInUse = new Label
            {
                Margin = new Thickness(0, 20, 0, 10),
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold
            };
            lblAutoRouteInUse.SetBinding(Label.TextProperty, Translate("UseAutoRouteEstimation"));

            var changeTimeButton = new Button { Style = (Style)FindResource("ButtonPlainText") };
            changeTimeButton.SetBinding(Button.TextProperty, Translate("ChangeTime"));
            changeTimeButton.SetBinding(Button.CommandProperty, "GoToChangeArrivalTimeCommand");
            changeTimeButton.SetBinding(VisualElement.IsVisibleProperty, "IsAutoRouteEstimationDisabled");

            var enrollmentStack = new VerticalStackLayout();
            enrollmentStack.Children.Add(enrollmentGrid);
            enrollmentStack.Children.Add(lblArrivalTimeMinutes);
            enrollmentStack.Children.Add(lblAutoArrivalTimeMinutes);
            enrollmentStack.Children.Add(lblAutoRouteInUse);
            enrollmentStack.Children.Add(changeTimeButton);

            brdEnrollment = new Border
            {
                Padding = new Thickness(5),
                IsVisible = false,
                Margin = new Thickness(0, 0, 0, 10),
                Stroke = Brush.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                Content = enrollmentStack
            };
            Grid.SetRow(brdEnrollment, 0);

            // Missions section
            var missionsBackground = new BoxView { CornerRadius = new CornerRadius(5) };
            Grid.SetColumn(missionsBackground, 0);
            Grid.SetColumnSpan(missionsBackground, 5);
            Grid.SetRow(missionsBackground, 0);
            missionsBackground.SetAppThemeColor(BoxView.ColorProperty, ResourceColor("LanreviaBackgroundYellow"), ResourceColor("LanreviaYellowStatus"));
            missionsBackground.Triggers.Add(CreateTrigger<BoxView>("MissionsCount", "0", BoxView.ColorProperty, Colors.Transparent));

            var missionsIcon = new Label
            {
                Padding = new Thickness(5),
                FontFamily = "MaterialDesignIcons",
                Text = "\uDB83\uDD59",
                FontSize = 30,
                TextColor = ResourceColor("LanreviaBlueMain"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(missionsIcon, 0);
            missionsIcon.Triggers.Add(CreateTrigger<Label>("MissionsCount", "0", Label.TextProperty, "\uDB84\uDFE7"));

            var missionsTitle = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontFamily = "OpenSans-Semibold"
            };
            Grid.SetColumn(missionsTitle, 1);
            missionsTitle.SetBinding(Label.TextProperty, Translate("ActiveMissionsNumber"));
            missionsTitle.SetAppThemeColor(Label.TextColorProperty, ResourceColor("Gray900"), ResourceColor("Gray900"));
            var noMissionsTextSetter = new Setter { Property = Label.TextProperty, Value = Translate("NoMissions") };
            var noMissionsColorSetter = new Setter { Property = Label.TextColorProperty };
            noMissionsColorSetter.Value = ThemeValue(noMissionsColorSetter, ResourceColor("Gray900"), ResourceColor("Gray100"));
            missionsTitle.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("MissionsCount"),
                Value = "0",
                Setters = { noMissionsTextSetter, noMissionsColorSetter }
            });

            var missionsCount = new Label
            {
                Margin = new Thickness(5, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontFamily = "OpenSans-Semibold"
            };
            Grid.SetColumn(missionsCount, 2);
            missionsCount.SetBinding(Label.TextProperty, "MissionsCount");
            missionsCount.SetAppThemeColor(Label.TextColorProperty, ResourceColor("Gray900"), ResourceColor("Gray900"));
            missionsCount.Triggers.Add(CreateTrigger<Label>("MissionsCount", "0", VisualElement.IsVisibleProperty, false));

            var missionsHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(50)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(50)),
                    new ColumnDefinition(GridLength.Star)),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            missionsHeader.Children.Add(missionsBackground);
            missionsHeader.Children.Add(missionsIcon);
            missionsHeader.Children.Add(missionsTitle);
            missionsHeader.Children.Add(missionsCount);

            var missionsView = new CollectionView
            {
                MaximumHeightRequest = 400,
                ItemTemplate = new DataTemplate(LoadMissionTemplate)
            };
            missionsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Missions", BindingMode.OneWay));

            var missionsStack = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Thickness(0, 5, 0, 5),
                Spacing = 5
            };
            Grid.SetRow(missionsStack, 0);
            Grid.SetColumn(missionsStack, 0);
            Grid.SetColumnSpan(missionsStack, 3);
            missionsStack.Children.Add(missionsHeader);
            missionsStack.Children.Add(missionsView);

            var missionsGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto)),
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(70)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star))
            };
            missionsGrid.Children.Add(missionsStack);

            var missionsBorder = new Border
            {
                Margin = new Thickness(0, 0, 0, 10),
                Stroke = Brush.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                Content = missionsGrid
            };
            Grid.SetRow(missionsBorder, 1);
            Grid.SetColumn(missionsBorder, 0);

            // Stations section
            var stationsTitle = new Label { FontFamily = "OpenSans-Semibold" };
            stationsTitle.SetBinding(Label.TextProperty, Translate("EnrolledToStation"));

            var noStationsLabel = new Label { FontFamily = "OpenSans-Semibold" };
            Grid.SetRow(noStationsLabel, 0);
            noStationsLabel.SetBinding(Label.TextProperty, Translate("NoStations"));

            var noStationsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star)),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto)),
                RowSpacing = 5
            };
            noStationsGrid.Children.Add(noStationsLabel);

            var noStationsBorder = new Border
            {
                Padding = new Thickness(10),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                Content = noStationsGrid
            };

            StationsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 5
            };
            StationsLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("MyStations", BindingMode.OneWay));
            StationDataTemplate = new DataTemplate(LoadStationTemplate);
            BindableLayout.SetItemTemplate(StationsLayout, StationDataTemplate);
            BindableLayout.SetEmptyView(StationsLayout, noStationsBorder);

            var stationsStack = new VerticalStackLayout();
            stationsStack.Children.Add(stationsTitle);
            stationsStack.Children.Add(StationsLayout);

            var stationsBorder = new Border
            {
                Padding = new Thickness(10),
                Stroke = Brush.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                Content = stationsStack
            };
            Grid.SetRow(stationsBorder, 2);
            Grid.SetColumn(stationsBorder, 0);

            // Busy indicator
            var busyIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center
            };
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            Grid.SetRowSpan(busyIndicator, 3);
            Grid.SetColumnSpan(busyIndicator, 2);

            // Footer with refresh and connection status
            var refreshButton = new Button
            {
                FontFamily = "MaterialDesignIcons",
                Text = "\uDB81\uDC50",
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
                IsVisible = true,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 80,
                HeightRequest = 30,
                Margin = new Thickness(5),
                Padding = new Thickness(0),
                Style = (Style)FindResource("ButtonSecondary")
            };
            refreshButton.SetBinding(Button.CommandProperty, "RefreshDataCommand");

            var noServerConnectionLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center
            };
            noServerConnectionLabel.SetBinding(Label.TextProperty, Translate("NoConnectionToServer"));
            noServerConnectionLabel.SetBinding(VisualElement.IsVisibleProperty, "IsApiDisconnected");

            var notificationsUnavailableLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center
            };
            notificationsUnavailableLabel.SetBinding(Label.TextProperty, Translate("NotificationsAreNotAvailable"));
            notificationsUnavailableLabel.SetBinding(VisualElement.IsVisibleProperty, "IsDeviceTokenNullOrEmpty");

            var noSignalRConnectionLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center
            };
            noSignalRConnectionLabel.SetBinding(Label.TextProperty, Translate("NoConnectionToSignalR"));
            noSignalRConnectionLabel.SetBinding(VisualElement.IsVisibleProperty, "IsSignalRConnected");
            noSignalRConnectionLabel.Triggers.Add(CreateTrigger<Label>("IsSignalRConnected", "True", VisualElement.IsVisibleProperty, false));
            noSignalRConnectionLabel.Triggers.Add(CreateTrigger<Label>("IsSignalRConnected", "False", VisualElement.IsVisibleProperty, true));

            var footer = new VerticalStackLayout
            {
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            Grid.SetRow(footer, 3);
            Grid.SetColumn(footer, 0);
            footer.Children.Add(refreshButton);
            footer.Children.Add(noServerConnectionLabel);
            footer.Children.Add(notificationsUnavailableLabel);
            footer.Children.Add(noSignalRConnectionLabel);

            var mainGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star)),
                Margin = new Thickness(0)
            };
            mainGrid.Children.Add(brdEnrollment);
            mainGrid.Children.Add(missionsBorder);
            mainGrid.Children.Add(stationsBorder);
            mainGrid.Children.Add(busyIndicator);
            mainGrid.Children.Add(footer);

            Content = new ScrollView
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Content = mainGrid
            };
        }

        /// <summary>
        /// Returns null for a missing key instead of throwing, so a missing style leaves the
        /// control on its default look.
        /// </summary>
        static object FindResource(string key)
        {
            return Application.Current.Resources.TryGetValue(key, out object value) ? value : null;
        }

        /// <summary>
        /// A missing key gives a null color rather than throwing.
        /// </summary>
        static Color ResourceColor(string key) => (Color)FindResource(key);

        /// <summary>
        /// Returns a binding, not a fixed string.
        /// </summary>
        static BindingBase Translate(string name) =>
            ((IMarkupExtension<BindingBase>)new TranslateExtension { Name = name }).ProvideValue(null);

        /// <summary>
        /// Returns a trigger that sets one property while the bound path equals the value. For
        /// example, CreateTrigger&lt;Label&gt;("MissionsCount", "0",
        /// VisualElement.IsVisibleProperty, false) hides the mission count when there are no
        /// missions.
        /// </summary>
        static DataTrigger CreateTrigger<T>(string path, object value, BindableProperty property, object setterValue) =>
            new DataTrigger(typeof(T))
            {
                Binding = new Binding(path),
                Value = value,
                Setters = { new Setter { Property = property, Value = setterValue } }
            };

        /// <summary>
        /// The theme binding needs a value target, so the setter stands in for a bindable property.
        /// </summary>
        static BindingBase ThemeValue(Setter setter, object light, object dark) =>
            ((IMarkupExtension<BindingBase>)new AppThemeBindingExtension { Light = light, Dark = dark })
                .ProvideValue(new SetterValueTarget(setter));

        /// <summary>
        /// A minimal service provider that lets ThemeValue give the app theme binding a Setter as
        /// its target object.
        /// </summary>
        sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
        {
            public SetterValueTarget(Setter setter) => TargetObject = setter;

            public object TargetObject { get; }

            /// <summary>
            /// No target property is named. The target is the setter itself.
            /// </summary>
            public object TargetProperty => null;

            /// <summary>
            /// Only IProvideValueTarget is served; every other service request gets null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
        }
        #endregion

        /// <summary>
        /// One mission of the list (MissionItemView.xaml).
        /// </summary>
        object LoadMissionTemplate() => new MissionItemView();

        /// <summary>
        /// The DataTemplate calls this once per station item. A new StationTemplate each time means
        /// each station gets its own grid and name scope.
        /// </summary>
        object LoadStationTemplate() => new StationTemplate { root = this }.LoadDataTemplate();

        /// <summary>
        /// Name items of the at-station and declined lists: one line of text each.
        /// </summary>
        private sealed class NameItemTemplate
        {
            internal MainPage root;

            /// <summary>
            /// Binds to the item itself, so each item's value becomes the line's text.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, ".");
                return label;
            }
        }

        /// <summary>
        /// Builds exactly what NameItemTemplate builds, so declined names look the same as names at
        /// the station.
        /// </summary>
        private sealed class RejectedNameItemTemplate
        {
            internal MainPage root;

            internal object LoadDataTemplate() => new NameItemTemplate { root = root }.LoadDataTemplate();
        }

        /// <summary>
        /// Item template showing a crew member who is on the way as a single line of text
        /// </summary>
        private sealed class OnTheWayItemTemplate
        {
            internal MainPage root;

            /// <summary>
            /// A new label and converter are created for each crew member in the on-the-way list.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var label = new Label();
                // The converter returns "" for anything that is not a CrewMember, and it leaves
                // out the skills part or the time part when either is missing.
                label.SetBinding(Label.TextProperty, new Binding(".", converter: new CrewMemberToOnTheWayListItemStringConverter()));
                return label;
            }
        }

        private sealed partial class StationTemplate
        {
            /// <summary>
            /// Gives the template access to the page's expander handlers, which are instance
            /// methods of MainPage.
            /// </summary>
            internal MainPage root;

            internal object LoadDataTemplate()
            {
                // Builds one station's layout: the name in row 1 and the three status sections in rows
                // 2–4. Row 0 is declared but nothing is placed in it, so it stays empty at Auto
                // height.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star)
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    RowSpacing = 5,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                // Each template instance gets its own name scope, so the three expander names can
                // repeat across stations without clashing.
                var nameScope = new NameScope();
                // Attaching the scope to the grid makes it the scope that CreateStatusSection
                // registers the expander names in.
                NameScope.SetNameScope(grid, nameScope);

                var nameLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Label)),
                    FontAttributes = FontAttributes.Bold
                };
                // Row 1 holds the name, directly above the three status rows.
                Grid.SetRow(nameLabel, 1);
                Grid.SetColumnSpan(nameLabel, 2);
                // Bound to the station's Name, relative to the item's binding context.
                nameLabel.SetBinding(Label.TextProperty, "Name");
                grid.Children.Add(nameLabel);

                // Rows 2, 3 and 4 fix the display order: at station, on the way, declined. Each
                // section gets its own item template and its own pair of page handlers.
                grid.Children.Add(CreateStatusSection(nameScope, "expanderAsemalla", 2, "MerlotGreenStatus",
                    "check", "check_dark", "AtStation",
                    "EnrollmentNumbers.AtStation", "EnrollmentNumbers.AtStationNames",
                    new DataTemplate(new NameItemTemplate { root = root }.LoadDataTemplate),
                    root.expanderAsemalla_ExpandedChanged, root.expanderAsemalla_Loaded));

                // The name and handlers here use "Matkalla", the suffix that
                // expanderMatkalla_ExpandedChanged and expanderMatkalla_Loaded build their keys
                // with.
                grid.Children.Add(CreateStatusSection(nameScope, "expanderMatkalla", 3, "MerlotYellowStatus",
                    "hourglass", "hourglass_dark", "OnTheWay",
                    "EnrollmentNumbers.OnTheWay", "EnrollmentNumbers.OnTheWayNames",
                    new DataTemplate(new OnTheWayItemTemplate { root = root }.LoadDataTemplate),
                    root.expanderMatkalla_ExpandedChanged, root.expanderMatkalla_Loaded));

                // "Rejected" is a translation key and a path prefix. The page handlers use the
                // separate suffix "Kieltäytyneet".
                grid.Children.Add(CreateStatusSection(nameScope, "expanderKieltäytyneet", 4, "MerlotRedReservedStatus",
                    "remove_circle_outline", "remove_circle_outline_dark", "Rejected",
                    "EnrollmentNumbers.Rejected", "EnrollmentNumbers.RejectedNames",
                    new DataTemplate(new RejectedNameItemTemplate { root = root }.LoadDataTemplate),
                    root.expanderKieltäytyneet_ExpandedChanged, root.expanderKieltäytyneet_Loaded));

                // The returned grid becomes the station item's view, and the bindable layout sets
                // its binding context to that station.
                return grid;
            }

            /// <summary>
            /// Wraps an expander in a rounded border whose stroke colour comes from the application
            /// resource named by strokeKey. That key must exist, or the indexer throws.
            /// </summary>
            private static Border CreateStatusSection(NameScope nameScope, string expanderName, int row, string strokeKey,
                string lightIcon, string darkIcon, string titleKey, string countPath, string namesPath,
                DataTemplate itemTemplate, EventHandler<ExpandedChangedEventArgs> expandedChanged, EventHandler loaded)
            {
                // Each section creates its own Expander, so the three sections of one station open
                // and close independently.
                var expander = new Expander();
                ((INameScope)nameScope).RegisterName(expanderName, expander);
                // The name is also copied to StyleId, but only when StyleId is still null, so a value
                // set earlier is kept.
                expander.StyleId ??= expanderName;

                // Unlike ResourceColor, the indexer throws when the key is missing, so every
                // strokeKey has to exist in the app resources.
                var border = new Border
                {
                    Stroke = (Brush)Application.Current!.Resources[strokeKey],
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) }
                };
                Grid.SetRow(border, row);
                Grid.SetColumnSpan(border, 2);

                // Both handlers are attached before the expander is placed in the visual tree, so its
                // first Loaded event is not missed.
                expander.ExpandedChanged += expandedChanged;
                expander.Loaded += loaded;

                // Four columns: icon, title filling the free width, count and arrow, with only the
                // title column stretching.
                var header = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto)
                    }
                };

                // Scale shrinks the drawn image without changing the size the layout gives it.
                var icon = new Image
                {
                    Scale = 0.8,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(5, 0, 0, 0),
                    VerticalOptions = LayoutOptions.Center
                };
                // The icon switches between the light and dark file names when the app theme changes,
                // with no extra code.
                icon.SetAppTheme<ImageSource>(Image.SourceProperty, lightIcon, darkIcon);
                Grid.SetRow(icon, 0);
                Grid.SetColumn(icon, 0);
                header.Children.Add(icon);

                var titleLabel = new Label
                {
                    Padding = new Thickness(5),
                    HorizontalOptions = LayoutOptions.Start,
                    FontFamily = "OpenSans-Semibold"
                };
                Grid.SetRow(titleLabel, 0);
                Grid.SetColumn(titleLabel, 1);
                Grid.SetColumnSpan(titleLabel, 1);
                // The title text comes from a translation binding, so it follows the current language
                // instead of a fixed string.
                titleLabel.SetBinding(Label.TextProperty, Translate(titleKey));
                header.Children.Add(titleLabel);

                var countLabel = new Label
                {
                    Padding = new Thickness(5),
                    HorizontalTextAlignment = TextAlignment.End,
                    FontFamily = "OpenSans-Semibold"
                };
                Grid.SetRow(countLabel, 0);
                Grid.SetColumn(countLabel, 2);
                Grid.SetColumnSpan(countLabel, 1);
                // The count is bound relative to the item's binding context, so each station shows its
                // own numbers.
                countLabel.SetBinding(Label.TextProperty, countPath);
                header.Children.Add(countLabel);

                // The colour is read from the resources by indexer, so this key has to exist as
                // well.
                var arrowLabel = new Label
                {
                    FontFamily = "MaterialDesignIcons",
                    Text = "\uDB80\uDD40",
                    FontSize = 30,
                    TextColor = (Color)Application.Current!.Resources["MerlotBodytextGrayDark"],
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };
                Grid.SetColumn(arrowLabel, 3);
                // The trigger finds the nearest ancestor Expander and swaps the arrow glyph while it
                // is expanded. The Value is the string "True", which the trigger compares against the
                // bool IsExpanded.
                var expandedTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("IsExpanded",
                        source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(Expander))),
                    Value = "True"
                };
                // Applies only while the expander is open. When it closes, the trigger stops and
                // the label falls back to the glyph set in its initializer.
                expandedTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "\uDB80\uDD43" });
                arrowLabel.Triggers.Add(expandedTrigger);
                header.Children.Add(arrowLabel);

                expander.Header = header;

                var names = new StackLayout { Orientation = StackOrientation.Vertical };
                // The names list is filled through BindableLayout instead of a CollectionView. Every
                // item is created at once, which suits short crew lists.
                names.SetBinding(BindableLayout.ItemsSourceProperty, namesPath);
                BindableLayout.SetItemTemplate(names, itemTemplate);

                // The left padding indents the placeholder below the header.
                var emptyLabel = new Label { Padding = new Thickness(10, 1, 0, 0) };
                // When the bound list has no items, the translated "NoDetails" text is shown instead.
                emptyLabel.SetBinding(Label.TextProperty, Translate("NoDetails"));
                BindableLayout.SetEmptyView(names, emptyLabel);

                // The names list is the expander's collapsible content, and the header set above
                // stays visible.
                expander.Content = names;
                border.Content = expander;
                // Returns the border, which is placed in the given row of the station grid by the
                // caller.
                return border;
            }

            /// <summary>
            /// Calls the markup extension directly to get a binding in code. A null service provider is
            /// passed, so this relies on ProvideValue never using it.
            /// </summary>
            private static BindingBase Translate(string name) =>
                ((IMarkupExtension<BindingBase>)new TranslateExtension { Name = name }).ProvideValue(null!);
        }
    }
}
