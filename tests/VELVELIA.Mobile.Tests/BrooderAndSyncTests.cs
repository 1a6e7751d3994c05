/*
 * Drives the brooder screens and the push sync through the phone device, then checks the same data
 * in three places: the printed screen, the app's SQLite rows read with Local, and the stub
 * server's ServerState lists. Each test starts from ReachHome, which leaves the seeded manager
 * signed in by password with MPIN 123456. Restart followed by an MPIN login gives a session whose
 * saves stay local until the next password sign-in pushes them. One test calls PushSyncService
 * straight from the running app's services. Another counts connectivity handlers by reflection
 * after forcing garbage collection.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Networking;
using SQLite;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;

namespace VELVELIA.Mobile.Tests;

public class BrooderAndSyncTests : AppTest
{
    /// <summary>
    /// Opens the Add sheet and saves one Purchased entry. With the default empty maleWeight, the
    /// weight command carries no value after its label.
    /// </summary>
    private string AddBrooders(string month, string males, string females, string maleWeight = "")
        => Do("tap Add", $"pick Month {month}", "pick Remarks Purchased", $"type Male Count {males}",
            $"type Female Count {females}", $"type Avg Male Weight (kg) {maleWeight}", "tap Save");

    /// <summary>
    /// The invariant culture yields the English month names the Month picker lists, whatever the
    /// machine's culture. AddMonths(-1) run in January gives December of the year before.
    /// </summary>
    private static string LastMonth => DateTime.Now.AddMonths(-1).ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The handlers on the phone's connectivity event, once the view models that nothing holds are finalized.</summary>
    private static int ConnectivityListeners()
    {
        // Collecting, waiting for finalizers, then collecting again lets objects released by
        // finalizers go too, so view models of left pages no longer count.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        // Reads the private backing field of the ConnectivityChanged event on the current
        // Connectivity implementation. The null-forgiving operator means a missing field fails on
        // the next line instead of yielding zero.
        var changed = Connectivity.Current.GetType().GetField("ConnectivityChanged", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // A null delegate means no subscribers and counts as zero.
        return ((Delegate?)changed.GetValue(Connectivity.Current))?.GetInvocationList().Length ?? 0;
    }

    /// <summary>
    /// An add while signed in by password is pushed at once and stored with IsSynced 1. After
    /// Restart and an MPIN login, an add stays at IsSynced 0 and off the server until Logout and a
    /// password sign-in push it.
    /// </summary>
    [Fact]
    public void AddedBroodersArePushedOnlineAndWaitForTheNextPushOffline()
    {
        ReachHome();
        Do("tap Brooders", "pick Species Rohu");

        var added = AddBrooders(LastMonth, "10", "5", "2");

        Assert.Contains("ALERT Success: Brooders added successfully.", added);
        // The totals include Rohu's seeded 20 males and 25 females: 20 + 10 = 30 and 25 + 5 = 30.
        Assert.Contains("Male: 30\nFemale: 30\nAvg male weight: 1.8 kg", added);
        var row = Local<HatcheryBroodstockTransaction>().Single(t => t.MaleCount == 10);
        var month = DateTime.Now.AddMonths(-1);
        // FYear follows an April-to-March year. For example, a row for March 2026 gets FYear 2025,
        // and a row for April 2026 gets 2026.
        Assert.Equal((month.Month, month.Year, month.Month >= 4 ? month.Year : month.Year - 1, 1),
            (row.ProductionMonth, row.ProductionYear, row.FYear, row.IsSynced));
        Assert.Contains(State.Broodstock, b => b.Id.ToString() == row.Id && b.FemaleCount == 5);

        // Restart keeps DataFolder, so the MPIN set by ReachHome still works.
        Restart();
        Do("type 6-digit MPIN 123456", "tap Login with MPIN", "tap Brooders", "pick Species Rohu");
        AddBrooders(LastMonth, "3", "0");
        var offlineRow = Local<HatcheryBroodstockTransaction>().Single(t => t.MaleCount == 3);
        Assert.Equal(0, offlineRow.IsSynced);
        Assert.DoesNotContain(State.Broodstock, b => b.Id.ToString() == offlineRow.Id);

        Do("back", "tap Logout");
        SignIn();
        // The password sign-in pushes the pending row, after which every local row is synced.
        Assert.Contains(State.Broodstock, b => b.Id.ToString() == offlineRow.Id);
        Assert.All(Local<HatcheryBroodstockTransaction>(), t => Assert.Equal(1, t.IsSynced));
    }

    /// <summary>
    /// An empty Remove is refused. A valid one subtracts from the seeded stock (20 − 4 = 16, 25 − 5
    /// = 20) and is stored with AddRemove 2.
    /// </summary>
    [Fact]
    public void RemovalsCountAgainstAdditionsAndNeedACountAndASpecies()
    {
        ReachHome();
        Do("tap Brooders", "pick Species Rohu", "tap Remove");
        Assert.Contains("ALERT Validation: Enter at least a male or female count.", Do("tap Save"));

        var removed = Do("type Male Count 4", "type Female Count 5", "tap Save");

        Assert.Contains("ALERT Success: Brooders removed successfully.", removed);
        Assert.Contains("Male: 16\nFemale: 20", removed);
        Assert.Equal(2, Local<HatcheryBroodstockTransaction>().Single(t => t.MaleCount == 4).AddRemove);

        // Emptying the local species mapping leaves the reopened page with no species, so Add is
        // refused.
        using (var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db")))
            db.DeleteAll<HatcherySpeciesMappingLocal>();
        Do("back", "tap Brooders");
        Assert.Contains("ALERT Validation: Please select a species first.", Do("tap Add"));
        // The page that was left lets its view model go: only the open page's one listens.
        Assert.Equal(1, ConnectivityListeners());
    }

    /// <summary>
    /// After the add, the list shows the newest record as item 1 and the seeded one as item 2. The
    /// edit of 10 to 6 gives 20 + 6 = 26 males, and the females stay at 30.
    /// </summary>
    [Fact]
    public void OnlyTheLatestAddOrRemoveCanBeEdited()
    {
        ReachHome();
        Do("tap Brooders", "pick Species Rohu");
        AddBrooders(LastMonth, "10", "5");
        // Reopened, the page holds the rows as the push left them: synced.
        Do("back", "tap Brooders", "pick Species Rohu");

        Assert.Contains("ALERT Not Editable: Only the most recent Add or Remove record can be edited.", Do("tap Edit item 2"));
        var dialog = Do("tap Edit item 1");
        Assert.Contains("Edit Brooders", dialog);
        Assert.Contains("entry \"Male Count\": 10", dialog);

        var edited = Do("type Male Count 6", "tap Save");

        Assert.Contains("ALERT Success: Record updated successfully.", edited);
        Assert.Contains("Male: 26\nFemale: 30", edited);
        // The edit also reaches the server: the row found locally by its female count 5 now has
        // MaleCount 6 there.
        Assert.Equal(6, State.Broodstock.Single(b => b.Id.ToString() == Local<HatcheryBroodstockTransaction>().Single(t => t.FemaleCount == 5).Id).MaleCount);
    }

    /// <summary>
    /// Current stock opens on Catla, which has no seeded rows. Switching to Rohu shows its seeded
    /// broodstock and the 50000 received eggs.
    /// </summary>
    [Fact]
    public void CurrentStockShowsTheChosenSpeciesFromLocalRows()
    {
        ReachHome();
        var catla = Do("tap CurrentStock");
        Assert.Contains("\"Species\": Catla", catla);
        Assert.Contains("Male: 0\nFemale: 0", catla);

        var rohu = Do("pick Species Rohu");

        Assert.Contains("Male: 20\nFemale: 25\nAvg male weight: 1.5 kg\nAvg female weight: 1.2 kg", rohu);
        Assert.Contains("Received Eggs\n  50000", rohu);
        Assert.Contains("Fertilized Eggs\n  0", rohu);
    }

    [Fact]
    public void PushMarksOnlyAcceptedBatchesAndCountsTheRestAsFailed()
    {
        ReachHome();
        using (var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db")))
        {
            // Species 99 is not in the server's master, so the broodstock batch is refused.
            db.Insert(new HatcheryBroodstockTransaction { Id = Guid.NewGuid().ToString(), SpeciesId = 99, MaleCount = 1, AddRemove = 1, ProductionMonth = 11, ProductionYear = 2026 });
            // This row uses a valid species but shares the broodstock batch with the species-99
            // row.
            db.Insert(new HatcheryBroodstockTransaction { Id = Guid.NewGuid().ToString(), SpeciesId = 1, MaleCount = 2, AddRemove = 1, ProductionMonth = 11, ProductionYear = 2026 });
            db.Insert(new SeedProductionTransaction { Id = Guid.NewGuid().ToString(), SpeciesId = 1, StageId = 2, Quantity = 10, AddRemove = 1, ProductionMonth = 11, ProductionYear = 2026 });
        }
        // The service comes from the running app's own container, so it works on the app's
        // database.
        var sync = Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<PushSyncService>();
        // The three inserted rows leave IsSynced at its default, so all three count as pending.
        Assert.Equal(3, sync.GetPendingCountAsync().GetAwaiter().GetResult());

        var refused = sync.PushAllAsync().GetAwaiter().GetResult();

        // Only the seed row is accepted, and the whole broodstock batch is refused along with its
        // valid species-1 row. As a result, two rows stay pending and the server never gets
        // MaleCount 2.
        Assert.Equal(new PushSyncResult(0, 1, 2), refused);
        Assert.Equal(2, sync.GetPendingCountAsync().GetAwaiter().GetResult());
        Assert.DoesNotContain(State.Broodstock, b => b.MaleCount == 2);

        using (var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db")))
            db.Insert(new SeedProductionTransaction { Id = Guid.NewGuid().ToString(), SpeciesId = 1, StageId = 2, Quantity = 5, AddRemove = 1, ProductionMonth = 11, ProductionYear = 2026 });
        // With the server stopped, every push fails: the two refused rows plus the new seed row
        // give three failures and three pending rows.
        Server.StopAsync().GetAwaiter().GetResult();
        Assert.Equal(new PushSyncResult(0, 0, 3), sync.PushAllAsync().GetAwaiter().GetResult());
        Assert.Equal(3, sync.GetPendingCountAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// ReachHome brings the server's seeded rows down. After the server changes the seed row's
    /// StageId to 3 and the user signs in again, the local tables still hold one row each, and the
    /// seed row now has stage 3.
    /// </summary>
    [Fact]
    public void InitialSyncInsertsServerRowsOnceAndTakesTheServersStageId()
    {
        ReachHome();
        var seedRow = State.SeedProduction.Single();
        seedRow.StageId = 3;
        Do("tap Logout");

        Assert.Contains("== Home ==", SignIn());

        Assert.Equal(3, Assert.Single(Local<SeedProductionTransaction>()).StageId);
        Assert.Single(Local<HatcheryBroodstockTransaction>());
    }
}
