using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using QualaRen.Helpers;
using QualaRen.Resources;
using QualaRen.ViewModels;
using System.ComponentModel;

namespace QualaRen.View
{
    public partial class MainPage : ContentPage
    {
        MainPageViewModel _viewModel;
        IAPIService _apiService;

        Border brdEnrollment;
        Border borderEnrollmentInfo;
        Label lblArrivalTimeMinutes;
        Label lblAutoArrivalTimeMinutes;
        Label lblAutoRouteInUse;
        StackLayout StationsLayout;
        DataTemplate StationDataTemplate;

        public MainPage(MainPageViewModel viewModel, IAPIService apiService)
        {
            // BindingContext is set before the layout is built, so every binding created in
            // InitializeComponent resolves against the view model at once.
            BindingContext = _viewModel = viewModel;
            _apiService = apiService;
            // Builds the page in code and assigns the fields that SetVisibilityStatusOfElement
            // uses, so it has to run before the page appears.
            InitializeComponent();
        }

        #region UI update handled on page
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Applies the current view model state first, so the page is correct even if no
            // property changes after it appears.
            SetVisibilityStatusOfElement();
            SubscribeToPropertyChanges();
        }

        void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // These names must match the view model's property names exactly, since they are
            // compared as strings. Only these properties drive the visibility logic below.
            if (e.PropertyName == "IsEnrollmentInfoNotNullOrEmpty" || e.PropertyName == "IsArrivalTimeEstimationAccessibleToUser" ||
                e.PropertyName == "IsAutoRouteEstimationDisabled" || e.PropertyName == "EstimatedArrivalInMinutes" || e.PropertyName == "AutoTravelEstimateInMinutes" ||
                e.PropertyName == "AlwaysUseAutoRouteEstimation")
            {
                SetVisibilityStatusOfElement();
            }
        }

        async void SetVisibilityStatusOfElement()
        {
            // PropertyChanged may arrive off the UI thread, so element updates are dispatched to
            // the main thread.
            await Dispatcher.DispatchAsync(delegate
            {
                brdEnrollment.IsVisible = _viewModel.IsEnrollmentInfoNotNullOrEmpty;
                borderEnrollmentInfo.IsVisible = _viewModel.IsArrivalTimeEstimationAccessibleToUser;
                // The estimate is shown when auto routing is off, or when it is on but differs
                // from the auto estimate. With both at 12 it is hidden; with 15 and 12 it is
                // shown.
                lblArrivalTimeMinutes.IsVisible = _viewModel.IsArrivalTimeEstimationAccessibleToUser &&
                                                  (_viewModel.IsAutoRouteEstimationDisabled ||
                                                  (!_viewModel.IsAutoRouteEstimationDisabled && _viewModel.EstimatedArrivalInMinutes != _viewModel.AutoTravelEstimateInMinutes));

                string estimateString = $"{(_viewModel.AlwaysUseAutoRouteEstimation ? "Auto route estimate:" : "Enrollment estimate:")}  {_viewModel.EstimatedArrivalInMinutes} {Languages.Strings.Minutes}";
                lblArrivalTimeMinutes.Text = estimateString;
                // The auto estimate is shown only when it differs from the estimate above and auto
                // routing is enabled but not forced.
                lblAutoArrivalTimeMinutes.IsVisible = _viewModel.IsArrivalTimeEstimationAccessibleToUser &&
                                                      (!_viewModel.AlwaysUseAutoRouteEstimation && 
                                                       !_viewModel.IsAutoRouteEstimationDisabled && 
                                                       _viewModel.EstimatedArrivalInMinutes != _viewModel.AutoTravelEstimateInMinutes);

                lblAutoArrivalTimeMinutes.Text = $"{Languages.Strings.SettedAutoArrivalTimeTo}: {_viewModel.AutoTravelEstimateInMinutes} {Languages.Strings.Minutes}";
                lblAutoRouteInUse.IsVisible = !_viewModel.ShowEnrollmentButtons && !_viewModel.IsAutoRouteEstimationDisabled;
            });
        }

        void SubscribeToPropertyChanges()
        {
            // subscribe to existing bindable properties
            _viewModel.PropertyChanged += OnPropertyChanged;
        }
        #endregion

        #region Layout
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

        sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
        {
            public SetterValueTarget(Setter setter) => TargetObject = setter;

            public object TargetObject { get; }

            public object TargetProperty => null;

            /// <summary>
            /// Only IProvideValueTarget is served; every other service request gets null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
        }
        #endregion
    }
}
