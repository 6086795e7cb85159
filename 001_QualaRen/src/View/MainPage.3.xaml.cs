using QualaRen.Messages;
using QualaRen.ViewModels;

namespace QualaRen.View;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Constructor parameters come from dependency injection; the settings view model only supplies
    /// tap commands for the flyout header images.
    /// </summary>
    public MainPage(MainPageViewModel viewmodel,
                    SettingsViewModel settingsViewmodel,
                    LoginViewModel loginViewmodel,
                    MissionDetailsViewModel missionDetailsviewmodel)
	{
        InitializeComponent();

        // Direct cast throws if the current Shell item's flyout header is not a CustomTitleView.
        var title = (CustomTitleView)Shell.Current.CurrentItem.FlyoutHeader;

        title.CustomBackgroundImage.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = settingsViewmodel.GoToMainPageCommand
        });
        title.CustomSettingsImage.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = settingsViewmodel.GoToSettingsPageCommand
        });

        title.viewmodelSettingsButton.BindingContext = viewmodel;

        BindingContext = viewmodel;
    }
}
