using QualaRen.Controls;
using QualaRen.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace QualaRen.View;

public partial class CollateralizeTradePage : ContentPage
{
    /// <summary>
    /// View model arrives by constructor injection; the page does not create it.
    /// </summary>
    public CollateralizeTradePage( CollateralizeTradeViewModel viewModel )
    {
        InitializeComponent();
        // Assigned after InitializeComponent so compiled bindings resolve against this view model.
        BindingContext = viewModel;
    }
}
