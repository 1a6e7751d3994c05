/*
 * Code-behind for the change-password page, which takes its view model through the constructor and
 * uses it as the page's binding context.
 */
using VELVELIA.Mobile.ViewModels;

namespace VELVELIA.Mobile.Pages;

public partial class ChangePasswordPage : ContentPage
{
    public ChangePasswordPage(ChangePasswordViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
