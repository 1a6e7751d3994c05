/*
 * Backs a hatchery infrastructure form whose counts are edited as text and whose facilities are
 * edited as flags. The constructor starts loading without awaiting it. When the device has
 * internet, loading asks AuthService for the hatchery profile, shows its infrastructure and caches
 * it in a local SQLite table. If there is no internet, the call throws, or it returns no
 * infrastructure, the cached row for the signed-in user's hatchery is shown instead. SaveAsync
 * sends the parsed values and writes the same values to the cache only after the API reports
 * success. Both paths share IsBusy, which blocks saving while loading.
 */
using SQLite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.ViewModels.Profile;

public partial class InfrastructureViewModel : BaseProfileViewModel
{
    private readonly AuthService _authService;
    private readonly LocalDbContext _db;

    [ObservableProperty]
    private string overheadTankCapacityLitresText;

    [ObservableProperty]
    private string noOfBreedingTanksText;

    [ObservableProperty]
    private string noOfIncubationTanksText;

    [ObservableProperty]
    private string noOfNurseryPondsText;

    [ObservableProperty]
    private string noOfBroodstockPondsText;

    [ObservableProperty]
    private bool aerationSystemAvailable;

    [ObservableProperty]
    private string noOfAirBlowersText;

    [ObservableProperty]
    private bool laboratoryAvailable;

    [ObservableProperty]
    private bool quarantineFacilityAvailable;

    public InfrastructureViewModel(AuthService authService, LocalDbContext db)
    {
        _authService = authService;
        _db = db;
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            // Awaited before reading _db.Database, which both the cache write and the offline read
            // below use.
            await _db.EnsureInitializedAsync();
            var db = _db.Database;

            // Checks Connectivity directly rather than IsOnline; without internet access the API
            // call is skipped entirely.
            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                // Any exception from the API call or the cache write is swallowed, and the cached
                // row is read instead.
                try
                {
                    var details = await _authService.GetHatcheryProfileAsync();
                    var infra = details?.HatcheryInfrastructure;
                    // A null profile or a missing infrastructure section is not treated as an
                    // error: it drops through to the cached values.
                    if (details != null && infra != null)
                    {
                        // Null numbers become null text, so those fields show empty.
                        OverheadTankCapacityLitresText = infra.OverheadTankCapacityLitres?.ToString();
                        NoOfBreedingTanksText = infra.NoOfBreedingTanks?.ToString();
                        NoOfIncubationTanksText = infra.NoOfIncubationTanks?.ToString();
                        NoOfNurseryPondsText = infra.NoOfNurseryPonds?.ToString();
                        NoOfBroodstockPondsText = infra.NoOfBroodstockPonds?.ToString();
                        // Unknown flags are shown and cached as false.
                        AerationSystemAvailable = infra.AerationSystemAvailable ?? false;
                        NoOfAirBlowersText = infra.NoOfAirBlowers?.ToString();
                        LaboratoryAvailable = infra.LaboratoryAvailable ?? false;
                        QuarantineFacilityAvailable = infra.QuarantineFacilityAvailable ?? false;

                        // Persist to local SQLite so offline mode has data
                        var user = await db.Table<Udetail>().FirstOrDefaultAsync();
                        // Prefers the signed-in user's stored HatcheryID; when no user row exists
                        // or its ID is 0 or less, the lifted comparison is false and the API's
                        // HatcheryId is used, so a stored 0 with an API value of 42 caches under
                        // 42.
                        var localHatcheryId = (user?.HatcheryID > 0) ? user.HatcheryID : details.HatcheryId;
                        // sqlite-net InsertOrReplace overwrites a row with the same primary key,
                        // so repeated loads refresh the cache instead of failing on a duplicate.
                        await db.InsertOrReplaceAsync(new HatcheryInfrastructureLocal
                        {
                            HatcheryId = localHatcheryId,
                            OverheadTankCapacityLitres = infra.OverheadTankCapacityLitres,
                            NoOfBreedingTanks = infra.NoOfBreedingTanks,
                            NoOfIncubationTanks = infra.NoOfIncubationTanks,
                            NoOfNurseryPonds = infra.NoOfNurseryPonds,
                            NoOfBroodstockPonds = infra.NoOfBroodstockPonds,
                            AerationSystemAvailable = infra.AerationSystemAvailable ?? false,
                            NoOfAirBlowers = infra.NoOfAirBlowers,
                            LaboratoryAvailable = infra.LaboratoryAvailable ?? false,
                            QuarantineFacilityAvailable = infra.QuarantineFacilityAvailable ?? false,
                        });
                        // Skips the SQLite read so cached values cannot overwrite the fresh API
                        // values just shown.
                        return;
                    }
                }
                catch (Exception)
                {
                    // API failed, fall through to SQLite
                }
            }

            // Offline path: load from local SQLite using signed-in user's HatcheryID
            var userRow = await db.Table<Udetail>().FirstOrDefaultAsync();
            // Without a signed-in user row the fields keep their current values.
            if (userRow == null) return;

            // Reads only the row cached for this user's hatchery, so data cached for another
            // hatchery is not shown.
            var local = await db.Table<HatcheryInfrastructureLocal>()
                .Where(r => r.HatcheryId == userRow.HatcheryID)
                .FirstOrDefaultAsync();
            // No cached row leaves the form unchanged.
            if (local != null)
            {
                OverheadTankCapacityLitresText = local.OverheadTankCapacityLitres?.ToString();
                NoOfBreedingTanksText = local.NoOfBreedingTanks?.ToString();
                NoOfIncubationTanksText = local.NoOfIncubationTanks?.ToString();
                NoOfNurseryPondsText = local.NoOfNurseryPonds?.ToString();
                NoOfBroodstockPondsText = local.NoOfBroodstockPonds?.ToString();
                // Cached flags are non-nullable, so they are copied without a default.
                AerationSystemAvailable = local.AerationSystemAvailable;
                NoOfAirBlowersText = local.NoOfAirBlowers?.ToString();
                LaboratoryAvailable = local.LaboratoryAvailable;
                QuarantineFacilityAvailable = local.QuarantineFacilityAvailable;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Text that is blank, null, non-numeric or outside the int range yields null; for example "12"
    /// gives 12 and "12.5" gives null.
    /// </summary>
    private static int? TryInt(string value) =>
        int.TryParse(value, out var parsed) ? parsed : null;

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy) return;
        // Saving requires the API, so nothing is written locally while offline.
        if (!IsOnline)
        {
            await Application.Current!.MainPage!.DisplayAlert("Offline", "You are offline. Updates are disabled.", "OK");
            return;
        }
        try
        {
            IsBusy = true;

            // Fields whose text does not parse are sent as null rather than rejected.
            var dto = new InfrastructureDto
            {
                OverheadTankCapacityLitres = TryInt(OverheadTankCapacityLitresText),
                NoOfBreedingTanks = TryInt(NoOfBreedingTanksText),
                NoOfIncubationTanks = TryInt(NoOfIncubationTanksText),
                NoOfNurseryPonds = TryInt(NoOfNurseryPondsText),
                NoOfBroodstockPonds = TryInt(NoOfBroodstockPondsText),
                AerationSystemAvailable = AerationSystemAvailable,
                NoOfAirBlowers = TryInt(NoOfAirBlowersText),
                LaboratoryAvailable = LaboratoryAvailable,
                QuarantineFacilityAvailable = QuarantineFacilityAvailable
            };

            var apiSaved = await _authService.UpdateInfrastructureAsync(dto);
            // On failure the cache is not written, so local data does not get ahead of the server
            // here.
            if (!apiSaved)
            {
                await Application.Current!.MainPage!.DisplayAlert("Error", "Failed to save infrastructure", "OK");
                return;
            }

            // Persist to local SQLite for offline access
            var db = _db.Database;
            // Without a user row the cache write is skipped but success is still reported.
            var user = await db.Table<Udetail>().FirstOrDefaultAsync();
            if (user != null)
            {
                await db.InsertOrReplaceAsync(new HatcheryInfrastructureLocal
                {
                    HatcheryId = user.HatcheryID,
                    OverheadTankCapacityLitres = dto.OverheadTankCapacityLitres,
                    NoOfBreedingTanks = dto.NoOfBreedingTanks,
                    NoOfIncubationTanks = dto.NoOfIncubationTanks,
                    NoOfNurseryPonds = dto.NoOfNurseryPonds,
                    NoOfBroodstockPonds = dto.NoOfBroodstockPonds,
                    AerationSystemAvailable = dto.AerationSystemAvailable,
                    NoOfAirBlowers = dto.NoOfAirBlowers,
                    LaboratoryAvailable = dto.LaboratoryAvailable,
                    QuarantineFacilityAvailable = dto.QuarantineFacilityAvailable,
                });
            }

            // Shown only after the API accepted the save.
            await Application.Current!.MainPage!.DisplayAlert("Success", "Infrastructure saved", "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }
}
