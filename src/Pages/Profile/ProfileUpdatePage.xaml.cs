/*
 * Routes taps on the profile tiles to detail pages, pushing a new page onto the navigation stack
 * and passing along the shared auth service and, for some pages, the local database.
 */
using VELVELIA.Mobile.Data;
using Microsoft.Maui.Controls;

namespace VELVELIA.Mobile.Pages.Profile;

public partial class ProfileUpdatePage : ContentPage
{
    private readonly AuthService _authService;
    private readonly LocalDbContext _db;

    public ProfileUpdatePage(AuthService authService, LocalDbContext db)
    {
        InitializeComponent();
        _authService = authService;
        _db = db;
    }

    private async void OnTileClicked(object sender, EventArgs e)
    {
        // Taps from anything other than an ImageButton with a string CommandParameter are ignored,
        // so each tile must set its key as a string.
        if (sender is not ImageButton btn || btn.CommandParameter is not string key)
            return;

        switch (key)
        {
            case "Infrastructure":
                // Only this page and the coordinates page also receive the local database.
                await Navigation.PushAsync(new InfrastructurePage(_authService, _db));
                break;

            case "WaterResources":
                await Navigation.PushAsync(new WaterPage(_authService));
                break;

            case "EnergyResources":
                await Navigation.PushAsync(new EnergyPage(_authService));
                break;

            case "Coordinates":
                await Navigation.PushAsync(new CoordinatesPage(_authService, _db));
                break;

            case "SpeciesMapping":
                await Navigation.PushAsync(new SpeciesMappingPage(_authService));
                break;

            // Any unrecognised key, including a misspelled one, shows a placeholder alert instead
            // of navigating.
            default:
                await DisplayAlert("Info", "Coming soon", "OK");
                break;
        }
    }
}
