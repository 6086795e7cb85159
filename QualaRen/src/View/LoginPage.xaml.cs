/*
 * Builds the login page from its XAML and binds its controls to the given view model.
 */
using QualaRen.ViewModels;
using Microsoft.Maui.Controls;

namespace QualaRen.View;

public partial class LoginPage : ContentPage
{
	public LoginPage(LoginViewModel loginViewModel)
    {
		InitializeComponent();
		BindingContext = loginViewModel;
	}
}
