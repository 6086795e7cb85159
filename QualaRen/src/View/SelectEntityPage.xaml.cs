/*
 * Binds the injected view model and awaits its LoadUnits every time the page appears.
 */
using QualaRen.ViewModels;

namespace QualaRen.View;

public partial class SelectEntityPage : ContentPage
{
    public SelectEntityPage(SelectEntityViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        Appearing += async (s, e) => await viewModel.LoadUnits();
    }
}
