/*
 * Loads the hatchery's water source from the server profile into the entry and saves the trimmed
 * text back while the device is online.
 */
namespace VELVELIA.Mobile.Pages.Profile;

public partial class WaterPage : ContentPage
{
    private readonly AuthService _authService;

    public WaterPage(AuthService authService)
    {
        InitializeComponent();
        _authService = authService;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Offline the profile is null and the field stays as it is.
        var profile = await _authService.GetHatcheryProfileAsync();
        if (profile != null)
            WaterSourceEntry.Text = profile.WaterSource;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert("Offline", "You are offline. Updates are disabled.", "OK");
            return;
        }

        // An empty entry can give null Text, sent as an empty string; surrounding spaces are
        // trimmed, so "  river " goes as "river".
        var saved = await _authService.UpdateWaterSourceAsync((WaterSourceEntry.Text ?? string.Empty).Trim());
        await DisplayAlert(saved ? "Success" : "Error", saved ? "Water source saved" : "Failed to save water source", "OK");
    }
}
