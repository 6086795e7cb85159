using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Merlot.ACT.Mobile.Data;
using QualaRen.Models;
using QualaRen.Services;
using QualaRen.ViewModel;

namespace QualaRen.View;

public partial class SurveyPage : ContentPage
{
	/// <summary>
	/// Code-behind only; no view model is assigned here.
	/// </summary>
	public SurveyPage()
	{
		// Builds the XAML controls; named elements are null until this runs.
		InitializeComponent();
	}
}
