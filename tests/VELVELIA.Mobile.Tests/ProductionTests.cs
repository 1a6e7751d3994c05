/*
 * Tests the production stage screens: receiving and removing egg quantities, transfers from the
 * previous stage, editing the latest record, pushing to the server, and the monthly report. Every
 * test uses Rohu (species 1), whose seeded 50000 eggs sit in Received Eggs (stage 2), while
 * Fertilized Eggs is stage 3. Stage opens a tile from Home, and Sheet fills and saves a Receive or
 * Remove sheet. Rows reads one stage's local rows in creation order, so assertions can compare the
 * screen, the SQLite table and ServerState.SeedProduction.
 */
using System.Globalization;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Tests;

public class ProductionTests : AppTest
{
    /// <summary>
    /// The invariant culture gives the English month names the Month picker and the report print.
    /// Both strings are computed once, when the class is first used.
    /// </summary>
    static readonly string ThisMonth = DateTime.Now.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
    static readonly string LastMonth = DateTime.Now.AddMonths(-1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Opens a stage from Home with Rohu, the species of the server's seeded 50000 eggs.</summary>
    string Stage(string tile) => Do("tap Production", $"tap {tile}", "pick Species Rohu");

    /// <summary>Opens the Receive or Remove sheet, types the quantity and saves.</summary>
    string Sheet(string button, string quantity, params string[] more)
        => Do([$"tap {button}", $"type Quantity {quantity}", .. more, "tap Save"]);

    /// <summary>
    /// Ordering by CreatedOn puts the oldest row first. Only species 1 is kept.
    /// </summary>
    List<SeedProductionTransaction> Rows(int stageId)
        => Local<SeedProductionTransaction>().Where(r => r.StageId == stageId && r.SpeciesId == 1).OrderBy(r => r.CreatedOn).ToList();

    [Fact]
    public void ReceiveInReceivedEggsIsASimpleReceiptAndChangesTheStats()
    {
        ReachHome();
        var stage = Stage("ReceivedEggs");
        Assert.Contains("== Received Eggs ==", stage);
        Assert.Contains("Total: 50000 Nos.", stage);

        Assert.Contains("(popup) ==\nReceive\n#1 picker \"Month\"", Do("tap Receive")); // no previous-stage panel
        // A zero, a negative and a non-numeric quantity are each refused with the same message.
        foreach (var bad in new[] { "0", "-5", "abc" })
            Assert.Contains("ALERT Validation: Enter a valid quantity.", Do($"type Quantity {bad}", "tap Save"));

        var saved = Do("type Quantity 125000", $"pick Month {LastMonth}", "pick Remarks Received from Supplier", "tap Save");
        // The confirm text shows the number with thousands separators and in Indian words, so
        // 125,000 reads as One Lakh Twenty Five Thousand.
        Assert.Contains("ALERT Confirm Add: Are you Sure You Want to Add 125,000, One Lakh Twenty Five Thousand Received Eggs as a Received from Supplier to Production?", saved);
        Assert.Contains("ALERT Success: Quantity received successfully.", saved);
        Assert.Contains("Total: 175000 Nos.", saved);
        // Only the new row falls in last month, so "Up to last month" shows 125000, while Total
        // adds the seeded 50000.
        Assert.Contains("Up to last month: 125000 Nos.", saved);

        var row = Rows(2).Single(r => r.Quantity == 125000);
        var month = DateTime.Now.AddMonths(-1);
        Assert.Equal((1, "Received from Supplier", month.Month, month.Year), (row.AddRemove, row.Remarks, row.ProductionMonth, row.ProductionYear));
        // A simple receipt writes one stage-2 row and nothing in any other stage.
        Assert.DoesNotContain(Local<SeedProductionTransaction>(), r => r.StageId != 2);
    }

    [Fact]
    public void ReceiveInALaterStageMovesTheQuantityFromThePreviousStage()
    {
        ReachHome();
        Stage("FertilizedEggs");
        Assert.Contains("Receive\nReceived Eggs\n50000\n", Do("tap Receive"));

        var refused = Do("type Quantity 60000", "tap Save");
        // Only the previous stage's 50000 are available, so 60000 is refused and no stage-3 row is
        // written.
        Assert.Contains("ALERT Validation: Not enough quantity in previous stage. Available: 50000, requested: 60000.", refused);
        Assert.Empty(Rows(3));

        var saved = Do("type Quantity 20000", "tap Save");
        Assert.Contains("ALERT Success: Quantity received successfully.", saved);
        Assert.Contains("Total: 20000 Nos.", saved);
        var here = Assert.Single(Rows(3));
        // A transfer writes two rows with the same CreatedOn: a receipt "From Production Stage" in
        // stage 3 and a removal "To Next Phase" in stage 2.
        var there = Rows(2).Single(r => r.AddRemove == 2);
        Assert.Equal((1, "From Production Stage", 20000d), (here.AddRemove, here.Remarks, here.Quantity));
        Assert.Equal(("To Next Phase", 20000d, here.CreatedOn), (there.Remarks, there.Quantity, there.CreatedOn));

        // 50000 − 20000 leaves 30000 in Received Eggs, both in the Receive panel and on that
        // stage's own total.
        Assert.Contains("Receive\nReceived Eggs\n30000\n", Do("tap Receive"));
        Assert.Contains("Total: 30000 Nos.", Do("tap Cancel", "back", "tap ReceivedEggs", "pick Species Rohu"));
    }

    [Fact]
    public void RemoveChecksTheStockAndAsksTheStrongerConfirmForAllOfIt()
    {
        ReachHome();
        Stage("ReceivedEggs");
        var refused = Sheet("Remove", "60000", "pick Remarks Mortality");
        // A removal larger than the stock is refused, and the message gives both numbers with
        // thousands separators.
        Assert.Contains("ALERT Insufficient Stock: Cannot remove 60,000 Nos. Current available stock: 50,000 Nos.", refused);

        // "answer Cancel" sets the reply to the next confirm, so nothing is saved and only the
        // seeded row remains.
        var cancelled = Do("type Quantity 10000", "answer Cancel", "tap Save");
        Assert.Contains("ALERT Confirm Remove: Are you Sure You Want to Remove 10,000, Ten Thousand Received Eggs as a Mortality from Production? [Confirm/Cancel] -> Cancel", cancelled);
        Assert.Single(Rows(2));

        // Saving again without a preset answer goes through: 50000 − 10000 = 40000.
        Assert.Contains("Total: 40000 Nos.", Do("tap Save"));
        var all = Sheet("Remove", "40000", "pick Remarks Sold");
        // Removing exactly the whole stock raises a separate warning before the save.
        Assert.Contains("ALERT ⚠️ Warning – Remove All Stock: You are about to remove ALL remaining stock!", all);
        Assert.Contains("ALERT Success: Quantity removed successfully.", all);
        Assert.Contains("Total: 0 Nos.", all);
        // In creation order: the seeded receipt, then the two removals.
        Assert.Equal([(1, 50000d), (2, 10000d), (2, 40000d)], Rows(2).Select(r => (r.AddRemove, r.Quantity)));
    }

    [Fact]
    public void EditChangesTheLatestRecordAndBothHalvesOfATransfer()
    {
        ReachHome();
        Stage("FertilizedEggs");
        Sheet("Receive", "20000");

        // Reopened, so the records come from the database as pushed.
        Do("back", "tap FertilizedEggs", "pick Species Rohu");
        // The edit is checked as if the old 20000 were back in the previous stage: 30000 + 20000 =
        // 50000 available.
        var tooMuch = Do("tap Edit item 1", "type Quantity 60000", "tap Save");
        Assert.Contains("ALERT Validation: Not enough quantity in previous stage. Available: 50000, requested: 60000.", tooMuch);
        var edited = Do("type Quantity 25000", "tap Save");
        Assert.Contains("Total: 25000 Nos.", edited);
        Assert.Equal(25000d, Assert.Single(Rows(3)).Quantity);
        Assert.Equal(25000d, Rows(2).Single(r => r.Remarks == "To Next Phase").Quantity);
        // On the server both halves change as well, so the stage-2 removal and the stage-3 receipt
        // are each 25000.
        Assert.Equal([25000m, 25000m], State.SeedProduction.Where(r => r.Remarks != "Received from Supplier").Select(r => r.Quantity));

        // Received Eggs: the seeded receipt, the transfer out, then a new receipt that makes the seeded one older.
        Do("back", "tap ReceivedEggs", "pick Species Rohu");
        Sheet("Receive", "100", "pick Remarks Purchased");
        // The newest row is item 1, so item 3 is the seeded receipt.
        var older = Do("tap Edit item 3");
        Assert.Contains("ALERT Not Editable: Only the most recent Add or Remove record can be edited.", older);
        // A newer receipt of another species leaves Rohu's latest one editable.
        Do("pick Species Catla");
        Sheet("Receive", "50", "pick Remarks Purchased");
        Do("pick Species Rohu");
        var simple = Do("tap Edit item 1", "type Quantity 300", "tap Save");
        // Editing the 100 receipt to 300 gives 50000 − 25000 + 300 = 25300.
        Assert.Contains("Total: 25300 Nos.", simple);
        Assert.Equal(300d, Rows(2).Single(r => r.Remarks == "Purchased").Quantity);
        Assert.Contains(State.SeedProduction, r => r.Remarks == "Purchased" && r.Quantity == 300m);
    }

    [Fact]
    public void SavedRowsPushWhenTheLoginWasOnlineAndCurrentStockShowsTheStages()
    {
        ReachHome();
        Stage("FertilizedEggs");
        Sheet("Receive", "20000");
        // A password sign-in pushes each save at once, and the transfer reaches the server as a
        // stage-2 removal and a stage-3 receipt.
        Assert.All(Local<SeedProductionTransaction>(), r => Assert.Equal(1, r.IsSynced));
        var pushed = State.SeedProduction.Where(r => r.Remarks != "Received from Supplier")
            .Select(r => (r.StageId, r.AddRemove, r.Quantity)).OrderBy(r => r.StageId);
        Assert.Equal([(2, 2, 20000m), (3, 1, 20000m)], pushed);

        // A refused push leaves the row unsent; Home pushes it when it next appears.
        var fertilized = State.Stages.Single(s => s.StageId == 3);
        // Taking stage 3 out of the server's stages makes it refuse the next push.
        State.Stages.Remove(fertilized);
        var warned = Do("tap Remove", "type Quantity 500", "pick Remarks Mortality", "tap Save");
        Assert.Contains("ALERT Sync Warning: Data saved locally but could not sync to server. It will sync later.", warned);
        Assert.Equal(0, Local<SeedProductionTransaction>().Single(r => r.Quantity == 500).IsSynced);
        State.Stages.Add(fertilized);
        Do("back", "back");
        Assert.Contains(State.SeedProduction, r => r.StageId == 3 && r.Quantity == 500 && r.AddRemove == 2);

        var stock = Do("tap CurrentStock", "pick Species Rohu");
        Assert.Contains("Received Eggs\n  30000\n", stock);
        // Per stage: 50000 − 20000 = 30000 received eggs and 20000 − 500 = 19500 fertilized eggs.
        Assert.Contains("Fertilized Eggs\n  19500\n", stock);

        // An MPIN sign-in is offline: saving keeps the row local.
        Restart();
        Do("type 6-digit MPIN 123456", "tap Login with MPIN");
        Stage("ReceivedEggs");
        Sheet("Receive", "700");
        // The MPIN session saves the row locally with IsSynced 0, and the server never gets it.
        Assert.Equal(0, Rows(2).Single(r => r.Quantity == 700).IsSynced);
        Assert.DoesNotContain(State.SeedProduction, r => r.Quantity == 700);
    }

    [Fact]
    public void ReportShowsReceivedRemovedAndNetPerStageAndMonth()
    {
        ReachHome();
        Stage("ReceivedEggs");
        Sheet("Receive", "1000", $"pick Month {LastMonth}");
        Sheet("Remove", "200", "pick Remarks Mortality");
        Do("back", "tap FertilizedEggs", "pick Species Rohu");
        Sheet("Receive", "300");

        var report = Do("back", "back", "tap Reports");
        Assert.Contains("== Production Report ==", report);
        // The report groups by stage and month, with this month first. Received Eggs this month
        // holds the seeded 50000 less the 200 mortality and the 300 transferred out, netting
        // 49500. The 1000 received last month forms its own group.
        Assert.Contains(
            $"item 1:\n  Received Eggs\n  {ThisMonth}\n  Received 50000  Removed 500  Net 49500\n" +
            $"item 2:\n  Fertilized Eggs\n  {ThisMonth}\n  Received 300  Removed 0  Net 300\n" +
            $"item 3:\n  Received Eggs\n  {LastMonth}\n  Received 1000  Removed 0  Net 1000\n", report);
        // Exactly three stage-and-month groups appear.
        Assert.Contains("list of 3:", report);
    }
}
