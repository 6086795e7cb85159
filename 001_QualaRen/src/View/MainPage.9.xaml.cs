using CommunityToolkit.Maui.Views;
using QualaRen.Services;
using ActDataModels.Models.Enums;
using CommunityToolkit.Mvvm.Messaging;
using QualaRen.ViewModels;
using ActDataModels.Models;
using QualaRen.Helpers;
using static ActDataModels.NotificationEvents;

namespace QualaRen.View;

/// <summary>
/// Main page of the application showing the interactive map and current crew status
/// For mor information see https://github.com/CommunityToolkit/Maui/blob/main/samples/CommunityToolkit.Maui.Sample/Pages/Views/MapsPage.xaml.cs
/// </summary>
public partial class MainPage : ContentPage
{
    #region methods

    /// <summary>
    /// Custom converter to convert CrewMember to string for ListView
    /// </summary>

    CrewMemberToOnTheWayListItemStringConverter crewMemberToOnTheWayListItemStringConverter;

    /// <summary>
    /// Item template showing a crew member who is on the way as a single line of text
    /// </summary>
    DataTemplate OnTheWayItemTemplate => new(() =>
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, new Binding(".", converter: new CrewMemberToOnTheWayListItemStringConverter()));
        return label;
    });

    /// <summary>
    /// This constructor does not register for account-state messages, so a page built this way
    /// never shows these alerts.
    /// </summary>
    public MainPage()
	{
        InitializeComponent();
        crewMemberToOnTheWayListItemStringConverter = new ();
    }

    public MainPage(MainPageViewModel mainPageViewModel)
    {
        InitializeComponent();
        crewMemberToOnTheWayListItemStringConverter = new();
        // Registering twice for the same recipient and message type throws, so each page instance
        // registers once here. The handler ignores its recipient argument and captures nothing
        // from the page, so the messenger's weak reference to the page stays the only link to it.
        WeakReferenceMessenger.Default.Register<ViewNotificationMessage<AccountState>>(this, async (_, message) =>
        {
            switch (message.Value)
            {
                case AccountState.Offline:
                    // Alerts go through Shell.Current, so they need a Shell to be current when the
                    // message arrives.
                    await Shell.Current.DisplayAlert("Disconnected", "You are no longer connected to the WiFi, so your location could not be determined. \n " +
                        "Reconnect and try again later.", "Ok");
                    break;
                case AccountState.SignedOut:
                    await Shell.Current.DisplayAlert("Sign Out", "You have been signed out.", "Ok" );
                    break;
                case AccountState.ServerDown:
                    await Shell.Current.DisplayAlert("Unable to Reach Servers", "We are currently unable to reach the server. Please try again later.", "Ok");
                    break;
                case AccountState.TokenRefreshFailed:
                    await Shell.Current.DisplayAlert("Token Refresh Failed", "We are unable to verify your credentials. Please sign in again.", "Ok");
                    break;
                case AccountState.LocationServiceTurnedOff:
                    await Shell.Current.DisplayAlert("Unable to Get Location", "Your location services have been turned off.", "Ok");
                    break;
                case AccountState.LocationServicePending:
                    await Shell.Current.DisplayAlert("Location Fetch Pending", "Updating your location.", "Ok");
                    break;
                case AccountState.Unknown:
                    await Shell.Current.DisplayAlert("Unknown Failure", "Something went wrong and we don't know why.", "Ok");
                    break;
                // Any other account state shows nothing.
                default:
                    break;
            }
        });
    }

    #endregion methods
}
