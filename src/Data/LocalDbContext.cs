/*
 * Opens an async SQLite database file in the app data directory and creates the local tables on
 * the first call to EnsureInitializedAsync. It then runs a one-time stage id migration. Callers
 * should await EnsureInitializedAsync before using Database, because reading that property does
 * not create tables.
 */
using VELVELIA.Mobile.Models;
using SQLite;

namespace VELVELIA.Mobile.Data;

public class LocalDbContext
{
    private readonly SQLiteAsyncConnection _database;
    /// <summary>
    /// Lazy gives every caller the same initialization task, so table creation and migration run
    /// once even under concurrent calls. A failed task also stays cached.
    /// </summary>
    private readonly Lazy<Task> _initializeTask;

    public LocalDbContext()
    {
        var dbPath = Path.Combine(FileSystem.AppDataDirectory, "velvelia_local.db");
        _database = new SQLiteAsyncConnection(dbPath);
        _initializeTask = new Lazy<Task>(InitializeAsync);
    }

    public Task EnsureInitializedAsync() => _initializeTask.Value;

    private async Task InitializeAsync()
    {
        await _database.CreateTableAsync<ProductionBatch>().ConfigureAwait(false);
        await _database.CreateTableAsync<SyncQueueItem>().ConfigureAwait(false);
        await _database.CreateTableAsync<Udetail>().ConfigureAwait(false);
        await _database.CreateTableAsync<ProductionStageMaster>().ConfigureAwait(false);
        await _database.CreateTableAsync<RemarksMaster>().ConfigureAwait(false);
        await _database.CreateTableAsync<SeedProductionTransaction>().ConfigureAwait(false);
        await _database.CreateTableAsync<HatcheryBroodstockTransaction>().ConfigureAwait(false);
        await _database.CreateTableAsync<HatcherySpeciesMappingLocal>().ConfigureAwait(false);
        await _database.CreateTableAsync<HatcheryPriceLocal>().ConfigureAwait(false);
        await _database.CreateTableAsync<HatcheryCoordinatesLocal>().ConfigureAwait(false);
        await _database.CreateTableAsync<HatcheryInfrastructureLocal>().ConfigureAwait(false);
        await MigrateStageIdsAsync().ConfigureAwait(false);
    }

    private async Task MigrateStageIdsAsync()
    {
        if (Preferences.Default.Get("migration_seed_stage_id_v1", false))
            return;
        // Shifts stage ids 1 to 6 up by one, only for unsynced rows; for example, 6 becomes 7. The
        // flag set afterwards stops a second shift on later launches.
        await _database.ExecuteAsync("UPDATE SeedProductionTransaction SET StageId = StageId + 1 WHERE IsSynced = 0 AND StageId BETWEEN 1 AND 6").ConfigureAwait(false);
        Preferences.Default.Set("migration_seed_stage_id_v1", true);
    }

    public SQLiteAsyncConnection Database => _database;
}
