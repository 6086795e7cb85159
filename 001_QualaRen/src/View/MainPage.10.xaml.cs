using QualaRen.Services;
using QualaRen.ViewModels;

namespace QualaRen.View;

public partial class MainPage : ContentPage
{
    public MainPage(LoginViewModel viewModel, DatabaseService database)
    {
        InitializeComponent();
        BindingContext = viewModel;

        if (viewModel.LoginCommand is not null)
            viewModel.LoginCommand.CanExecute(true);

        // Fire-and-forget so the constructor returns and the page can show; any failure is caught
        // inside EnsureSchemaReadyAsync and shown as an alert rather than lost.
        _ = EnsureSchemaReadyAsync(database);
    }

    private async Task EnsureSchemaReadyAsync(DatabaseService database)
    {
        try
        {
            await database.EnsureSchemaAsync();
        }
        catch (Exception ex)
        {
            // Tells the user why the schema step failed, with the exception message.
            await DisplayAlert(
                "Database Schema Check",
                $"Could not create/update the Crew table automatically.\n\n{ex.Message}",
                "OK");
        }
    }
}
