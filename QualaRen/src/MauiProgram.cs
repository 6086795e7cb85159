using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.Logging;
using QualaRen.Controls;
using QualaRen.Services;
using QualaRen.View;
using QualaRen.ViewModels;

namespace QualaRen;

public static class MauiProgram
{
	/// <summary>
	/// Builds the app. Services, view models and pages that are resolved again through
	/// ServiceHelper (and the flyout header shared by App and LoginViewModel) are single instances.
	/// </summary>
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSans-Semibold");
				fonts.AddFont("materialdesignicons-webfont.ttf", "MaterialDesignIcons");
			});
#if DEBUG
		builder.Logging.AddDebug();
#endif

		builder.Services.AddSingleton(Connectivity.Current);
		builder.Services.AddSingleton(Geolocation.Default);
		builder.Services.AddSingleton(FileSaver.Default);

		builder.Services.AddSingleton<APIService>();
		builder.Services.AddSingleton<HubService>();
		builder.Services.AddSingleton<FlyoutHeaderControl>();

		builder.Services.AddSingleton<AppShellViewModel>();
		builder.Services.AddSingleton<MainPageViewModel>();
		builder.Services.AddSingleton<SettingsViewModel>();
		builder.Services.AddSingleton<SurveyViewModel>();
		builder.Services.AddSingleton<LoginViewModel>();
		builder.Services.AddSingleton<UserProfileViewModel>();
		builder.Services.AddTransient<LoadingPageViewModel>();
		builder.Services.AddTransient<ChangeArrivalTimeViewModel>();
		builder.Services.AddTransient<MissionDetailsViewModel>();
		builder.Services.AddTransient<SelectEntityViewModel>();

		builder.Services.AddSingleton<SettingsPage>();
		builder.Services.AddTransient<LoadingPage>();
		builder.Services.AddTransient<LoginPage>();
		builder.Services.AddTransient<MainPage>();
		builder.Services.AddTransient<SurveyPage>();
		builder.Services.AddTransient<UserProfilePage>();
		builder.Services.AddTransient<ChangeArrivalTimePage>();
		builder.Services.AddTransient<MissionDetailsPage>();
		builder.Services.AddTransient<SelectEntityPage>();

		return builder.Build();
	}
}
