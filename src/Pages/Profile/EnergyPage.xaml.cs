/*
 * Shows the energy source form, bound to a view model built here around the given backend client.
 */
using VELVELIA.Mobile.ViewModels.Profile;

namespace VELVELIA.Mobile.Pages.Profile;

public partial class EnergyPage : ContentPage
{
    public EnergyPage(AuthService authService)
    {
        InitializeComponent();
        BindingContext = new EnergyViewModel(authService);
    }
}
