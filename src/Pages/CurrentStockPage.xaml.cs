/*
 * Shows current stock, bound to the view model the service container injects into each new page.
 */
using VELVELIA.Mobile.ViewModels;

namespace VELVELIA.Mobile.Pages;

public partial class CurrentStockPage : ContentPage
{
    public CurrentStockPage(CurrentStockViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
