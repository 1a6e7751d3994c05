/*
 * Shows species mapping, bound to a view model built here around the backend client.
 */
using VELVELIA.Mobile.ViewModels.Profile;

namespace VELVELIA.Mobile.Pages.Profile;

public partial class SpeciesMappingPage : ContentPage
{
    public SpeciesMappingPage(AuthService authService)
    {
        InitializeComponent();
        BindingContext = new SpeciesMappingViewModel(authService);
    }
}
