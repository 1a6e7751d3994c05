/*
 * Shows the infrastructure form, bound to a view model built here with the backend client and the
 * local database.
 */
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.ViewModels.Profile;

namespace VELVELIA.Mobile.Pages.Profile;

public partial class InfrastructurePage : ContentPage
{
    public InfrastructurePage(AuthService authService, LocalDbContext db)
    {
        InitializeComponent();
        BindingContext = new InfrastructureViewModel(authService, db);
    }
}
