/*
 * Builds the flyout header, binding it to the main page view model and showing the current user's
 * role name split into words.
 */
using ActDataModels.Models;
using CommunityToolkit.Mvvm.Input;
using QualaRen.Helpers;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.ViewModels;

namespace QualaRen.Controls;

public partial class FlyoutHeaderControl : StackLayout
{
	public FlyoutHeaderControl(MainPageViewModel viewModel)
	{
		InitializeComponent();

		BindingContext = viewModel;

		// With no current user, the role label is left unchanged.
		if (App.user is not null)
		{
			lblRole.Text = App.user.Role.Name.SplitCamelCase();
		}
	}
}
