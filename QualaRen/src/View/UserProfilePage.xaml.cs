/*
 * Builds the page's XAML-declared UI, then makes the supplied view model the source for its
 * bindings.
 */
using CommunityToolkit.Maui.Converters;
using QualaRen.Helpers;
using QualaRen.ViewModels;

namespace QualaRen.View;

public partial class UserProfilePage : ContentPage
{
	public UserProfilePage(UserProfileViewModel viewModel)
	{
        InitializeComponent();
        BindingContext = viewModel;
    }
}
