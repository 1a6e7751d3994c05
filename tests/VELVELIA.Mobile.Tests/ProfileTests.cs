/*
 * Exercises the profile pages of the mobile app end to end. Each test first brings the app to a
 * starting screen with ReachHome or SignIn. It then drives the UI through scripted commands passed
 * to Do and checks three things: the rendered page text, the stub server's State, and the local
 * rows read with Local<T>. The Hatchery helper looks up a server record so assertions can compare
 * what the app sent with what the server now holds. Several tests then go offline to check that
 * pages fall back to the locally mirrored copy.
 */
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Tests;

public class ProfileTests : AppTest
{
    /// <summary>
    /// Single throws when no hatchery, or more than one, has the id, so a test fails loudly instead
    /// of asserting against the wrong record.
    /// </summary>
    private VELVELIA.StubServer.Hatchery Hatchery(int id) => State.Hatcheries.Single(h => h.HatcheryId == id);

    [Fact]
    public void InfrastructureLoadsSavesAndMirrorsAndIsReadOnlyOffline()
    {
        ReachHome();
        var page = Do("tap Profile", "tap Infrastructure");
        Assert.Contains("\"Breeding Tanks\": 4", page);
        // Opening the page both renders the server's value and mirrors it into exactly one local
        // infrastructure row.
        Assert.Equal(4, Assert.Single(Local<HatcheryInfrastructureLocal>()).NoOfBreedingTanks);

        // Typing nothing after "Air Blowers" empties the field, which must reach the server and
        // the mirror as null, not zero; "check #8" ticks the box read back as LaboratoryAvailable.
        Do("type Breeding Tanks 7", "type Air Blowers ", "check #8");
        Assert.Contains("ALERT Success: Infrastructure saved", Do("tap Save"));
        var server = Hatchery(1).Infrastructure!;
        Assert.Equal((7, null, true), (server.NoOfBreedingTanks, server.NoOfAirBlowers, server.LaboratoryAvailable));
        var local = Assert.Single(Local<HatcheryInfrastructureLocal>());
        Assert.Equal((1, 7, null, true), (local.HatcheryId, local.NoOfBreedingTanks, local.NoOfAirBlowers, local.LaboratoryAvailable));

        // A value the server refuses leaves the mirror as it was.
        Do("type Breeding Tanks -1");
        Assert.Contains("ALERT Error: Failed to save infrastructure", Do("tap Save"));
        // Still a single local row, and it still holds 7 from the successful save, not the refused
        // -1.
        Assert.Equal(7, Assert.Single(Local<HatcheryInfrastructureLocal>()).NoOfBreedingTanks);

        // Offline the page shows the mirrored row, not the server's, and Save is disabled.
        server.NoOfBreedingTanks = 99;
        // "back" returns to the profile menu, so Infrastructure is reopened while offline and the
        // server's planted 99 must not show.
        var offline = Do("back", "offline", "tap Infrastructure");
        Assert.Contains("You are offline. Updates are disabled.", offline);
        Assert.Contains("\"Breeding Tanks\": 7", offline);
        // The null Air Blowers value renders as an empty field.
        Assert.Contains("\"Air Blowers\": \n", offline);
        Assert.Contains("button Save (disabled)", offline);
        Assert.Contains("ERROR: 'Save' is disabled", Do("tap Save"));
        // The disabled Save sent nothing, so the server keeps the value set directly on it.
        Assert.Equal(99, Hatchery(1).Infrastructure!.NoOfBreedingTanks);
    }

    [Fact]
    public void EnergyAddsTheChosenSourceAndRefusesNoSelection()
    {
        ReachHome();
        var page = Do("tap Profile", "tap EnergyResources");
        Assert.Contains("[Grid Electricity | Solar Power | Diesel Generator]", page);
        // One energy source is already on the server for hatchery 1 before anything is added.
        Assert.Contains("list of 1:", page);

        Assert.Contains("ALERT Error: Please select an energy source", Do("type Number of Pumps 3", "tap Add"));
        // The refused add leaves the server list at its single existing entry.
        Assert.Single(Hatchery(1).EnergySources);

        // The pump count of 3 typed before the refused attempt is still in the field, so the saved
        // record has 3 pumps without retyping; "check #4" ticks the generator box.
        var added = Do("pick Energy Source Solar Power", "check #4", "tap Add");
        Assert.Contains("ALERT Success: Energy source saved", added);
        Assert.Contains("item 2:\n  Solar Power\n  Pumps: 3\n  Generator: True", added);
        // Index 1 is the second entry, so the new source is appended after the existing one.
        Assert.Equal(new VELVELIA.StubServer.Energy("Solar Power", 3, true), Hatchery(1).EnergySources[1]);
    }

    [Fact]
    public void WaterSourceIsSavedAndShowsDoneOnTheDashboard()
    {
        // For the default account, water source is the one section still pending on the dashboard.
        Assert.Contains("Water Source\nPending", SignIn());
        Do("tap Fill details");
        // An empty water source is sent and fails, giving the save error rather than a local
        // validation alert.
        Assert.Contains("ALERT Error: Failed to save water source", Do("tap Save"));

        Assert.Contains("ALERT Success: Water source saved", Do("type Water Source Borewell", "tap Save"));
        Assert.Equal("Borewell", Hatchery(1).WaterSource);
        var dashboard = Do("back");
        Assert.Contains("Water Source\nDone", dashboard);
        // Once no section is pending, the dashboard offers Set MPIN.
        Assert.Contains("button Set MPIN", dashboard);
    }

    [Fact]
    public void SpeciesMappingTicksTheServersSpeciesAndTheSyncStoresTheSavedOnes()
    {
        ReachHome();
        // The sync done while reaching Home has already stored the server's mapping locally; Order
        // makes the comparison independent of row order.
        Assert.Equal([1, 2], Local<HatcherySpeciesMappingLocal>().Select(s => s.SpeciesId).Order());
        var page = Do("tap Profile", "tap SpeciesMapping");
        Assert.Contains("#1 check [x]\n  Rohu", page);
        Assert.Contains("#2 check [x]\n  Catla", page);
        Assert.Contains("#3 check [ ]\n  Mrigal", page);

        // Unticking both mapped species leaves none checked, so the save is refused and the server
        // keeps [1, 2].
        Assert.Contains("ALERT Error: Please select at least one species.", Do("check #1", "check #2", "tap Save"));
        Assert.Equal([1, 2], Hatchery(1).SpeciesIds);

        // Species 1 and 2 stay unticked from the refused attempt, so the saved set is exactly 3
        // and 5.
        Assert.Contains("ALERT Success: Species mapping saved", Do("check #3", "check #5", "tap Save"));
        Assert.Equal([3, 5], Hatchery(1).SpeciesIds);
        // Reopening the page reads the mapping back, so the ticks reflect what was saved.
        var reopened = Do("back", "tap SpeciesMapping");
        Assert.Contains("#1 check [ ]\n  Rohu", reopened);
        Assert.Contains("#3 check [x]\n  Mrigal", reopened);
        Assert.Contains("#5 check [x]\n  Grass Carp", reopened);

        // Signing in again with the MPIN set runs the initial sync.
        Do("back", "back", "tap Logout");
        Assert.Contains("== Home ==", SignIn());
        // Names come with the synced rows; ordering by SpeciesId fixes the order compared below.
        var local = Local<HatcherySpeciesMappingLocal>().OrderBy(s => s.SpeciesId).Select(s => (s.HatcheryId, s.SpeciesId, s.SpeciesName));
        Assert.Equal([(1, 3, "Mrigal"), (1, 5, "Grass Carp")], local);
    }

    [Fact]
    public void CoordinatesAreShownSavedToServerAndTableAndNonNumbersRefused()
    {
        ReachHome();
        var page = Do("tap Profile", "tap Coordinates");
        // Both values come from the server record of hatchery 1.
        Assert.Contains("\"Latitude\": 30.5203", page);
        Assert.Contains("\"Longitude\": 77.8472", page);

        // "1,5" is not read as 15.
        foreach (var text in new[] { "abc", "1,5" })
            Assert.Contains("ALERT Validation: Enter latitude and longitude as numbers.", Do($"type Latitude {text}", "tap Save"));
        // Neither refused entry reached the server.
        Assert.Equal(30.5203m, Hatchery(1).Latitude);

        // 95 passes the app's number check and so is sent, but the save fails.
        Assert.Contains("ALERT Error: Failed to save coordinates", Do("type Latitude 95", "tap Save"));
        Assert.Contains("ALERT Success: Coordinates saved", Do("type Latitude -29.95", "type Longitude 78.16", "tap Save"));
        Assert.Equal((-29.95m, 78.16m), (Hatchery(1).Latitude, Hatchery(1).Longitude));
        // A successful save also writes exactly one local coordinates row.
        var local = Assert.Single(Local<HatcheryCoordinatesLocal>());
        Assert.Equal((1, -29.95m, 78.16m), (local.HatcheryId, local.Latitude, local.Longitude));

        // Offline the page shows the local copy.
        Hatchery(1).Latitude = 10m;
        // The server now holds 10, yet offline the page shows the saved -29.95.
        Assert.Contains("\"Latitude\": -29.95", Do("back", "offline", "tap Coordinates"));
    }

    [Fact]
    public void FillingAllFiveSectionsOffersSetMpin()
    {
        // The trainee account has a temporary password that must be changed first; the change
        // quits the app, so Restart comes before signing in with the new password.
        SignIn("trainee", "Temp@123");
        Do("type Current Password Temp@123", "type New Password River@123", "type Confirm New Password River@123");
        Assert.Contains("QUIT", Do("tap Update Password"));
        Restart();

        var dashboard = SignIn("trainee", "River@123");
        Assert.Contains("Riverside Hatchery", dashboard);
        // All five sections are pending, so there are five Fill details buttons and #5 is the
        // last.
        Assert.Contains("#5 button Fill details", dashboard);
        Assert.DoesNotContain("Done", dashboard);

        // After each save, "back" returns to the dashboard, where the first remaining section is
        // #1; tapping #1 each time therefore walks Infrastructure, Energy, Water, Species and
        // Coordinates in order.
        Do("tap #1", "type Overhead Tank Capacity 5000", "tap Save", "back");
        // An energy source is added with only the source picked; no pump count is typed.
        Do("tap #1", "pick Energy Source Grid Electricity", "tap Add", "back");
        Do("tap #1", "type Water Source River", "tap Save", "back");
        Do("tap #1", "check #3", "tap Save", "back");
        Do("tap #1", "type Latitude 30.1", "type Longitude 78.3", "tap Save");
        dashboard = Do("back");

        foreach (var section in new[] { "Infrastructure", "Energy Source", "Water Source", "Species Mapping", "Coordinates" })
            Assert.Contains($"{section}\nDone", dashboard);
        Assert.DoesNotContain("Fill details", dashboard);
        // With no section buttons left, Set MPIN is the first button.
        Assert.Contains("#1 button Set MPIN", dashboard);
        // The trainee's hatchery is id 2.
        var h = Hatchery(2);
        Assert.Equal((5000, "Grid Electricity", "River", 3, 30.1m), (h.Infrastructure!.OverheadTankCapacityLitres, h.EnergySources.Single().EnergyType, h.WaterSource, h.SpeciesIds.Single(), h.Latitude));
    }
}
