/*
 * Builds the loading page from its XAML, then binds it to the supplied view model.
 */
using QualaRen.ViewModels;
using Microsoft.Maui.Controls;

namespace QualaRen.View;

public partial class LoadingPage : ContentPage
{
	public LoadingPage(LoadingPageViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
	}
}
