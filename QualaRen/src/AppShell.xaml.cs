/*
 * The app shell takes its view model as binding context and registers three detail pages as routes
 * named after their classes. Because they are registered this way rather than placed in the
 * shell's layout, Shell.GoToAsync(nameof(Page)) can push them.
 */
using QualaRen.View;
using QualaRen.ViewModels;

namespace QualaRen;

public partial class AppShell : Shell
{
	public AppShell(AppShellViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
		Routing.RegisterRoute(nameof(MissionDetailsPage), typeof(MissionDetailsPage));
		Routing.RegisterRoute(nameof(ChangeArrivalTimePage), typeof(ChangeArrivalTimePage));
		Routing.RegisterRoute(nameof(SelectEntityPage), typeof(SelectEntityPage));
	}
}
