/*
 * Loads the page's XAML layout and binds it to the mission details view model supplied by the
 * constructor's caller.
 */
using QualaRen.ViewModels;

namespace QualaRen.View;

public partial class MissionDetailsPage : ContentPage
{
	public MissionDetailsPage(MissionDetailsViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}

	//Triggered everytime when Mission page is loaded
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
    }
}
