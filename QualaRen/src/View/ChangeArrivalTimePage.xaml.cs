/*
 * Builds the arrival-time page from its markup and binds it to the view model passed into the
 * constructor; the appearing and navigation hooks add nothing beyond the base behavior.
 */
using QualaRen.ViewModels;

namespace QualaRen.View;

public partial class ChangeArrivalTimePage : ContentPage
{
    public ChangeArrivalTimePage(ChangeArrivalTimeViewModel viewModel)
    {
        InitializeComponent();

        // Bindings declared in the page's markup resolve against this injected view model.
        BindingContext = viewModel;
        Appearing += ChangeArrivalTimePage_Appearing;
    }

    private void ChangeArrivalTimePage_Appearing(object? sender, EventArgs e)
    {

    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
    }
}
