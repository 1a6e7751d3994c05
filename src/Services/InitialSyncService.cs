/*
 * Pulls the hatchery profile, master lists, transactions and prices from the server through
 * AuthService and writes them into the local SQLite database that LocalDbContext holds.
 * SyncAllAsync initializes the database once and then awaits each private sync step in a fixed
 * order on the same connection. Every step catches its own exceptions, so a failed fetch leaves
 * that table's existing rows in place and later steps still run. Master lists and prices are
 * cleared and refilled only when the server returns data, while transactions are matched by a
 * string Id and only added, or for seed production, have their stage updated.
 */
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;
using SQLite;

namespace VELVELIA.Mobile.Services;

public class InitialSyncService
{
    private readonly AuthService _authService;
    private readonly LocalDbContext _db;

    public InitialSyncService(AuthService authService, LocalDbContext db)
    {
        _authService = authService;
        _db = db;
    }

    /// <summary>
    /// Each step is awaited before the next starts. Each step swallows its own errors, so this
    /// method returns normally even when some fetches fail, and callers cannot tell from it which
    /// tables were refreshed.
    /// </summary>
    public async Task SyncAllAsync()
    {
        await _db.EnsureInitializedAsync();
        var database = _db.Database;
        await SyncHatcheryProfileCoreAsync(database);
        await SyncProductionStagesAsync(database);
        await SyncRemarksAsync(database);
        await SyncSpeciesMappingAsync(database);
        await SyncBroodstockTransactionsAsync(database);
        await SyncSeedProductionTransactionsAsync(database);
        await SyncPricesAsync(database);
    }

    /// <summary>
    /// The row is always looked up and written with Uid 1, so this method keeps the table to that
    /// single user record. On update only the login fields change, so an MPIN and Pincreated flag
    /// set earlier survive a later login. A new row starts with no MPIN and Pincreated false.
    /// </summary>
    public async Task EnsureUdetailAsync(LoginResponse loginResponse)
    {
        await _db.EnsureInitializedAsync();
        var db = _db.Database;
        var existing = await db.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
        if (existing != null)
        {
            existing.Username = loginResponse.Username;
            existing.HatcheryName = loginResponse.HatcheryName;
            existing.HatcheryID = loginResponse.HatcheryId;
            await db.UpdateAsync(existing);
        }
        else
        {
            await db.InsertAsync(new Udetail
            {
                Uid = 1,
                Username = loginResponse.Username,
                HatcheryName = loginResponse.HatcheryName,
                HatcheryID = loginResponse.HatcheryId,
                MPIN = null,
                Pincreated = false
            });
        }
    }

    /// <summary>
    /// Lets the profile be refreshed on its own. It initializes the database first because it may
    /// be called without SyncAllAsync.
    /// </summary>
    public async Task SyncHatcheryProfileAsync()
    {
        await _db.EnsureInitializedAsync();
        await SyncHatcheryProfileCoreAsync(_db.Database);
    }

    private async Task SyncHatcheryProfileCoreAsync(SQLiteAsyncConnection db)
    {
        try
        {
            var profile = await _authService.GetHatcheryProfileAsync();
            if (profile == null)
                return;

            // This query has no filter, so it reads whichever Udetail row comes first.
            // EnsureUdetailAsync keeps that table to the Uid 1 row.
            var udetail = await db.Table<Udetail>().FirstOrDefaultAsync();
            // The stored login hatchery wins when it is positive. For example, a stored HatcheryID
            // of 0 or no Udetail row at all falls back to the id in the server profile.
            int hatcheryId = udetail != null && udetail.HatcheryID > 0 ? udetail.HatcheryID : profile.HatcheryId;

            // InsertOrReplaceAsync replaces any row with the same primary key instead of adding
            // another, so repeated syncs overwrite the previous coordinates.
            await db.InsertOrReplaceAsync(new HatcheryCoordinatesLocal
            {
                HatcheryId = hatcheryId,
                Latitude = profile.Latitude,
                Longitude = profile.Longitude
            });

            var infra = profile.HatcheryInfrastructure;
            // When the profile has no infrastructure block, the existing local infrastructure row
            // is left untouched. Missing yes/no answers are stored as false.
            if (infra != null)
            {
                await db.InsertOrReplaceAsync(new HatcheryInfrastructureLocal
                {
                    HatcheryId = hatcheryId,
                    OverheadTankCapacityLitres = infra.OverheadTankCapacityLitres,
                    NoOfBreedingTanks = infra.NoOfBreedingTanks,
                    NoOfIncubationTanks = infra.NoOfIncubationTanks,
                    NoOfNurseryPonds = infra.NoOfNurseryPonds,
                    NoOfBroodstockPonds = infra.NoOfBroodstockPonds,
                    AerationSystemAvailable = infra.AerationSystemAvailable ?? false,
                    NoOfAirBlowers = infra.NoOfAirBlowers,
                    LaboratoryAvailable = infra.LaboratoryAvailable ?? false,
                    QuarantineFacilityAvailable = infra.QuarantineFacilityAvailable ?? false
                });
            }
        }
        catch
        {
            // Keep existing local data when profile fetch fails.
        }
    }

    /// <summary>Sync production stages from ProductionStageMaster. Replace local stages if server returns data.</summary>
    private async Task SyncProductionStagesAsync(SQLiteAsyncConnection db)
    {
        try
        {
            // A null or empty list returns before the delete, so the stages already stored locally
            // stay usable offline.
            var stages = await _authService.GetProductionStageMastersAsync();
            if (stages == null || stages.Count == 0)
                return;

            await db.DeleteAllAsync<ProductionStageMaster>();
            foreach (var s in stages)
            {
                // Every stage stored from the server is marked active, whatever it was locally
                // before.
                await db.InsertAsync(new ProductionStageMaster
                {
                    StageId = s.StageId,
                    StageName = s.StageName,
                    StageOrder = s.StageOrder,
                    IsActive = 1
                });
            }
        }
        catch
        {
            // Keep existing local stages when fetch fails.
        }
    }

    /// <summary>Sync remarks master from server (replace on success).</summary>
    private async Task SyncRemarksAsync(SQLiteAsyncConnection db)
    {
        try
        {
            // As with stages, a null or empty server list keeps the current local remarks, and
            // only a non-empty list replaces them all.
            var remarks = await _authService.GetRemarksMastersAsync();
            if (remarks == null || remarks.Count == 0)
                return;

            await db.DeleteAllAsync<RemarksMaster>();
            foreach (var r in remarks)
            {
                await db.InsertAsync(new RemarksMaster
                {
                    RemarkId = r.RemarkId,
                    RemarkName = r.RemarkName,
                    ModuleType = r.ModuleType,
                    AddRemove = r.AddRemove,
                    IsActive = 1
                });
            }
        }
        catch
        {
            // Keep existing local remarks when fetch fails.
        }
    }

    /// <summary>Sync hatchery's species mappings from species master and hatchery full details (SpeciesIds).</summary>
    private async Task SyncSpeciesMappingAsync(SQLiteAsyncConnection db)
    {
        try
        {
            // Both lists are needed to build the mappings. If either fetch returns null, the step
            // returns before deleting anything.
            var speciesMasters = await _authService.GetSpeciesMastersAsync();
            var fullDetails = await _authService.GetHatcheryFullDetailsAsync();
            if (speciesMasters == null || fullDetails == null)
                return;

            // Grouping first stops ToDictionary from throwing on a repeated SpeciesId. For
            // example, two master entries with id 3 keep the first entry's name, and a null name
            // becomes an empty string.
            var idToName = speciesMasters
                .GroupBy(s => s.SpeciesId)
                .ToDictionary(g => g.Key, g => g.First().SpeciesName ?? string.Empty);

            // Unlike the other master steps, this clear runs whenever both fetches succeed, so a
            // null or empty SpeciesIds list leaves the mapping table empty.
            await db.DeleteAllAsync<HatcherySpeciesMappingLocal>();
            var speciesIds = fullDetails.SpeciesIds ?? new List<int>();
            // Distinct keeps an id that is listed twice from producing duplicate mapping rows.
            foreach (var speciesId in speciesIds.Distinct())
            {
                // An id that is not in the species master leaves name null, and the row is stored
                // with an empty name.
                idToName.TryGetValue(speciesId, out var name);
                await db.InsertAsync(new HatcherySpeciesMappingLocal
                {
                    HatcheryId = fullDetails.HatcheryId,
                    SpeciesId = speciesId,
                    SpeciesName = name ?? string.Empty
                });
            }
        }
        catch
        {
            // Keep existing local species mappings when fetch fails.
        }
    }

    /// <summary>Sync broodstock transactions from server. Only insert when server Id is not already in local DB (by stable Id).</summary>
    private async Task SyncBroodstockTransactionsAsync(SQLiteAsyncConnection db)
    {
        try
        {
            // Nothing is deleted here, so rows that exist only locally stay in place, and server
            // rows are merged in by Id.
            var serverList = await _authService.GetServerBroodstockTransactionsAsync();
            if (serverList == null || serverList.Count == 0)
                return;

            foreach (var item in serverList)
            {
                // The server Id is compared as a string because local rows store Id as text.
                var stableId = item.Id.ToString();
                var existing = await db.Table<HatcheryBroodstockTransaction>()
                    .Where(t => t.Id == stableId)
                    .FirstOrDefaultAsync();

                // A row whose Id already exists is skipped entirely, so later server changes to
                // that transaction are not copied to the local row.
                if (existing != null)
                    continue;

                // Dates are written in the round-trip "o" format, and IsSynced 1 marks the row as
                // already matching the server.
                await db.InsertAsync(new HatcheryBroodstockTransaction
                {
                    Id = stableId,
                    HatcheryId = item.HatcheryId,
                    SpeciesId = item.SpeciesId,
                    MaleCount = item.MaleCount,
                    FemaleCount = item.FemaleCount,
                    AvgMaleWeightKg = item.AvgMaleWeightKg.HasValue ? Convert.ToDouble(item.AvgMaleWeightKg.Value) : null,
                    AvgFemaleWeightKg = item.AvgFemaleWeightKg.HasValue ? Convert.ToDouble(item.AvgFemaleWeightKg.Value) : null,
                    FYear = item.FYear,
                    AddRemove = item.AddRemove,
                    ProductionMonth = item.ProductionMonth,
                    ProductionYear = item.ProductionYear,
                    Remarks = item.Remarks,
                    CreatedOn = item.CreatedOn.ToString("o"),
                    LastModifiedOn = item.LastModifiedOn.ToString("o"),
                    IsDeleted = item.IsDeleted ? 1 : 0,
                    IsSynced = 1
                });
            }
        }
        catch
        {
            // Keep existing local broodstock when fetch fails.
        }
    }

    /// <summary>Sync seed production transactions from server (by stable Id; update StageId if changed).</summary>
    private async Task SyncSeedProductionTransactionsAsync(SQLiteAsyncConnection db)
    {
        try
        {
            var serverList = await _authService.GetServerSeedProductionTransactionsAsync();
            if (serverList == null || serverList.Count == 0)
                return;

            foreach (var item in serverList)
            {
                var stableId = item.Id.ToString();
                var existing = await db.Table<SeedProductionTransaction>()
                    .Where(t => t.Id == stableId)
                    .FirstOrDefaultAsync();

                // For an existing row only StageId is compared and updated. Every other field
                // keeps its local value, and an unchanged stage causes no write.
                if (existing != null)
                {
                    if (existing.StageId != item.StageId)
                    {
                        existing.StageId = item.StageId;
                        await db.UpdateAsync(existing);
                    }
                    continue;
                }

                // A null financial year is stored as 0, and Quantity is converted to double for
                // the local column.
                await db.InsertAsync(new SeedProductionTransaction
                {
                    Id = stableId,
                    HatcheryId = item.HatcheryId,
                    SpeciesId = item.SpeciesId,
                    StageId = item.StageId,
                    ProductionMonth = item.ProductionMonth,
                    ProductionYear = item.ProductionYear,
                    Quantity = Convert.ToDouble(item.Quantity),
                    FYear = item.FYear ?? 0,
                    AddRemove = item.AddRemove,
                    Remarks = item.Remarks,
                    CreatedOn = item.CreatedOn.ToString("o"),
                    LastModifiedOn = item.LastModifiedOn.ToString("o"),
                    IsDeleted = item.IsDeleted ? 1 : 0,
                    IsSynced = 1
                });
            }
        }
        catch
        {
            // Keep existing local seed production when fetch fails.
        }
    }

    private async Task SyncPricesAsync(SQLiteAsyncConnection db)
    {
        try
        {
            // A null or empty price list keeps the stored prices, and a non-empty one replaces the
            // whole table.
            var prices = await _authService.GetHatcheryPricesAsync();
            if (prices == null || prices.Count == 0)
                return;

            await db.DeleteAllAsync<HatcheryPriceLocal>();
            foreach (var p in prices)
            {
                // Missing values get defaults: species 0, empty stage, rate 0 and unit count 1.
                // IsActive parses as (IsActive ?? false) ? 1 : 0, so a null flag is stored as 0.
                await db.InsertAsync(new HatcheryPriceLocal
                {
                    PriceId = p.PriceId,
                    SpeciesId = p.SpeciesId ?? 0,
                    Stage = p.Stage ?? string.Empty,
                    RatePerUnitCount = p.RatePerUnitCount ?? 0,
                    UnitCount = p.UnitCount ?? 1,
                    IsActive = p.IsActive ?? false ? 1 : 0
                });
            }
        }
        catch
        {
            // Keep existing local prices when fetch fails.
        }
    }
}
