/*
 * Popup whose XAML content binds to the production management view model given by the caller.
 */
using CommunityToolkit.Maui.Views;
using VELVELIA.Mobile.ViewModels;

namespace VELVELIA.Mobile.Pages.Production;

public partial class ProductionTransactionBottomSheet : Popup
{
    public ProductionTransactionBottomSheet(ProductionManagementViewModel viewModel)
    {
        InitializeComponent();
        // Assigns the given instance, not a new one, so the popup shares state with everything
        // else holding it.
        BindingContext = viewModel;
    }
}
