/*
 * Shows the brooder screen, bound to a view model the service container supplies per page
 * instance.
 */
using VELVELIA.Mobile.ViewModels;

namespace VELVELIA.Mobile.Pages.Brooders;

public partial class BrooderManagementPage : ContentPage
{
    public BrooderManagementPage(BrooderManagementViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
