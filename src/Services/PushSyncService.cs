/*
 * Counts and uploads local broodstock and seed-production transactions whose IsSynced flag is 0.
 * PushAllAsync initializes the local database, then pushes broodstock rows before seed-production
 * rows. Each push reads the pending rows, maps them to push DTOs and sends them through
 * AuthService. Rows are set to IsSynced = 1 only after the server call reports success. The synced
 * counts for each kind and the combined failure count are returned in a PushSyncResult.
 */
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Services;

public class PushSyncService
{
    private readonly AuthService _authService;
    private readonly LocalDbContext _db;

    public PushSyncService(AuthService authService, LocalDbContext db)
    {
        _authService = authService;
        _db = db;
    }

    /// <summary>
    /// Any exception, including one from initialization, is swallowed and reported as 0 pending.
    /// </summary>
    public async Task<int> GetPendingCountAsync()
    {
        try
        {
            await _db.EnsureInitializedAsync();
            var db = _db.Database;

            var broodstockCount = await db.Table<HatcheryBroodstockTransaction>()
                .Where(t => t.IsSynced == 0).CountAsync();
            var seedCount = await db.Table<SeedProductionTransaction>()
                .Where(t => t.IsSynced == 0).CountAsync();

            return broodstockCount + seedCount;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Initialization is outside any try block, so its exceptions reach the caller. Errors inside
    /// each push are folded into the failed count instead.
    /// </summary>
    public async Task<PushSyncResult> PushAllAsync()
    {
        await _db.EnsureInitializedAsync();
        var db = _db.Database;

        var (bSynced, bFailed) = await PushBroodstockAsync(db);
        var (sSynced, sFailed) = await PushSeedProductionAsync(db);

        return new PushSyncResult(bSynced, sSynced, bFailed + sFailed);
    }

    /// <summary>
    /// Returns (pending count, 0) on success and (0, pending count) when the server call returns
    /// false. Any exception returns (0, 1); for example, an Id that Guid.Parse rejects gives (0, 1)
    /// even when five rows are pending.
    /// </summary>
    private async Task<(int synced, int failed)> PushBroodstockAsync(SQLite.SQLiteAsyncConnection db)
    {
        try
        {
            var pending = await db.Table<HatcheryBroodstockTransaction>()
                .Where(t => t.IsSynced == 0).ToListAsync();

            if (pending.Count == 0) return (0, 0);

            // Integer flags of 0 or 1 become booleans, and absent weights stay null instead of
            // becoming 0.
            var dtos = pending.Select(t => new MobileBroodstockPushDto
            {
                Id = Guid.Parse(t.Id),
                SpeciesId = t.SpeciesId,
                MaleCount = t.MaleCount,
                FemaleCount = t.FemaleCount,
                AvgMaleWeightKg = t.AvgMaleWeightKg.HasValue ? Convert.ToDecimal(t.AvgMaleWeightKg) : null,
                AvgFemaleWeightKg = t.AvgFemaleWeightKg.HasValue ? Convert.ToDecimal(t.AvgFemaleWeightKg) : null,
                FYear = t.FYear,
                AddRemove = (byte)t.AddRemove,
                ProductionMonth = t.ProductionMonth,
                ProductionYear = t.ProductionYear,
                IsDeleted = t.IsDeleted == 1,
                Remarks = t.Remarks
            }).ToList();

            var success = await _authService.PushBroodstockAsync(dtos);
            // On a rejected push no row is changed, so the same rows are picked up again by the
            // next push.
            if (!success) return (0, pending.Count);

            // Mark as synced
            foreach (var item in pending)
            {
                item.IsSynced = 1;
                // Rows are updated one at a time. An exception partway through leaves the earlier
                // rows marked as synced and returns (0, 1).
                await db.UpdateAsync(item);
            }

            return (pending.Count, 0);
        }
        catch
        {
            return (0, 1);
        }
    }

    private async Task<(int synced, int failed)> PushSeedProductionAsync(SQLite.SQLiteAsyncConnection db)
    {
        try
        {
            var pending = await db.Table<SeedProductionTransaction>()
                .Where(t => t.IsSynced == 0).ToListAsync();

            if (pending.Count == 0) return (0, 0);

            // Quantity is converted to decimal with no null branch, unlike the optional weights in
            // the broodstock mapping.
            var dtos = pending.Select(t => new MobileSeedProductionPushDto
            {
                Id = Guid.Parse(t.Id),
                SpeciesId = t.SpeciesId,
                StageId = t.StageId,
                ProductionMonth = t.ProductionMonth,
                ProductionYear = t.ProductionYear,
                Quantity = Convert.ToDecimal(t.Quantity),
                FYear = t.FYear,
                AddRemove = (byte)t.AddRemove,
                IsDeleted = t.IsDeleted == 1,
                Remarks = t.Remarks
            }).ToList();

            var success = await _authService.PushSeedProductionAsync(dtos);
            // On a rejected push the rows keep IsSynced = 0 and are resent by the next
            // PushAllAsync.
            if (!success) return (0, pending.Count);

            foreach (var item in pending)
            {
                item.IsSynced = 1;
                await db.UpdateAsync(item);
            }

            return (pending.Count, 0);
        }
        catch
        {
            return (0, 1);
        }
    }
}
