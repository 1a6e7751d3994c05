/*
 * Shows and saves the hatchery's latitude and longitude. On display it prefers the server profile
 * when the device is online and falls back to the local copy for the first user row; on save it
 * sends to the server first and, only after the server accepts, replaces the local copy under that
 * user's hatchery id.
 */
using System.Globalization;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Pages.Profile;

public partial class CoordinatesPage : ContentPage
{
    private readonly AuthService _authService;
    private readonly LocalDbContext _db;

    public CoordinatesPage(AuthService authService, LocalDbContext db)
    {
        InitializeComponent();
        _authService = authService;
        _db = db;
    }

    /// <summary>
    /// Shows the server's coordinates, or offline the copy kept for the signed-in user's hatchery.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _db.EnsureInitializedAsync();
        // Checks the device connection first, as the infrastructure page does.
        var profile = Connectivity.Current.NetworkAccess == NetworkAccess.Internet
            ? await _authService.GetHatcheryProfileAsync()
            : null;
        // The first row is taken as the signed-in user; with no row there is no local copy to
        // read.
        var user = await _db.Database.Table<Udetail>().FirstOrDefaultAsync();
        var local = user == null ? null : await _db.Database.FindAsync<HatcheryCoordinatesLocal>(user.HatcheryID);

        // Once a profile arrived its values win even when null: a profile with no latitude shows
        // an empty field though a local copy exists. Invariant culture keeps the dot, e.g. 12.5
        // rather than 12,5.
        LatitudeEntry.Text = (profile != null ? profile.Latitude : local?.Latitude)?.ToString(CultureInfo.InvariantCulture);
        LongitudeEntry.Text = (profile != null ? profile.Longitude : local?.Longitude)?.ToString(CultureInfo.InvariantCulture);
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert("Offline", "You are offline. Updates are disabled.", "OK");
            return;
        }

        // Both must parse with a dot as the decimal sign: "12.5" passes, while "12,5" or an empty
        // field fails and stops the save.
        if (!decimal.TryParse(LatitudeEntry.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) ||
            !decimal.TryParse(LongitudeEntry.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
        {
            await DisplayAlert("Validation", "Enter latitude and longitude as numbers.", "OK");
            return;
        }

        var dto = new UpdateHatcheryCoordinatesDto { Latitude = latitude, Longitude = longitude };
        if (!await _authService.UpdateCoordinatesAsync(dto))
        {
            await DisplayAlert("Error", "Failed to save coordinates", "OK");
            return;
        }

        // Mirrored under the user's hatchery id, the key the offline load reads.
        var user = await _db.Database.Table<Udetail>().FirstOrDefaultAsync();
        if (user != null)
        {
            await _db.Database.InsertOrReplaceAsync(new HatcheryCoordinatesLocal
            {
                HatcheryId = user.HatcheryID,
                Latitude = dto.Latitude,
                Longitude = dto.Longitude
            });
        }

        await DisplayAlert("Success", "Coordinates saved", "OK");
    }
}
