/*
 * Covers signing in: password login, the forced change of a temporary password, the rule of one
 * hatchery per phone, and dashboard sections. It also covers setting an MPIN with the initial
 * sync, MPIN login with its lockout, the home tiles, and a stage id migration run at startup.
 * Checks read the rendered text, the Udetail row and synced tables in the local SQLite database,
 * and stub server State. Some tests open velvelia_local.db directly with sqlite-net to plant rows
 * the app must then handle.
 */
using SQLite;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Tests;

public class SignInTests : AppTest
{
    [Fact]
    public void PasswordLoginReachesTheDashboardWithTheServersStatus()
    {
        // Empty fields are refused before any sign-in attempt.
        Assert.Contains("ALERT Error: Enter username and password", Do("tap Login"));
        Assert.Contains("ALERT Error: Invalid username or password.", SignIn("manager", "wrong"));

        var dashboard = SignIn();

        Assert.Contains("== Dashboard ==", dashboard);
        Assert.Contains("Green Valley Fish Seed Hatchery", dashboard);
        Assert.Contains("Water Source\nPending\n#1 button Fill details", dashboard);
        Assert.Contains("Coordinates\nDone", dashboard);
        Assert.DoesNotContain("Set MPIN", dashboard);
        var user = Assert.Single(Local<Udetail>());
        // Pincreated stays false until an MPIN is set.
        Assert.Equal(("manager", 1, false), (user.Username, user.HatcheryID, user.Pincreated));
    }

    [Fact]
    public void TemporaryPasswordMustBeChangedAndTheAppCloses()
    {
        Assert.Contains("== Change Password ==", SignIn("trainee", "Temp@123"));
        Do("type Current Password Temp@123", "type New Password Fresh@456", "type Confirm New Password Fresh@457");
        Assert.Contains("ALERT Error: New passwords do not match.", Do("tap Update Password"));

        var changed = Do("type Confirm New Password Fresh@456", "tap Update Password");

        Assert.Contains("ALERT Success: Password successfully changed. The app will now close.", changed);
        // Phone.HasQuit is set once the app closes after the password change.
        Assert.True(Phone.HasQuit);
        var trainee = State.Users.Single(u => u.Username == "trainee");
        Assert.Equal(("Fresh@456", false), (trainee.Password, trainee.IsTempPassword));
        Restart();
        // After the restart the old temporary password no longer signs in.
        Assert.Contains("Invalid username or password.", SignIn("trainee", "Temp@123"));
        Assert.Contains("Riverside Hatchery", SignIn("trainee", "Fresh@456"));
    }

    [Fact]
    public void AnotherHatcherysAccountIsRefusedOnAProfiledPhone()
    {
        // The manager sign-in profiles the phone with hatchery 1.
        SignIn();
        Restart();
        // Clearing the temporary flag lets the trainee get past the password change to the
        // hatchery check.
        State.Users.Single(u => u.Username == "trainee").IsTempPassword = false;

        var refused = SignIn("trainee", "Temp@123");

        Assert.Contains("ALERT Wrong Hatchery: This app is profiled with another hatchery.", refused);
        Assert.Contains("== Login ==", refused);
        // The refused account leaves the stored user unchanged.
        Assert.Equal("manager", Assert.Single(Local<Udetail>()).Username);
    }

    [Fact]
    public void DashboardOpensEachPendingSectionOnlyWhenOnline()
    {
        State.Users.Single(u => u.Username == "trainee").IsTempPassword = false;
        var dashboard = SignIn("trainee", "Temp@123");
        // Split yields one more part than there are matches, so 5 means five pending sections.
        Assert.Equal(5, dashboard.Split("Pending").Length - 1);

        string[] pages = ["Infrastructure", "Energy Sources", "Water Source", "Species Mapping", "Coordinates"];
        for (var i = 0; i < pages.Length; i++)
        {
            // Button #i+1 opens the i-th section in dashboard order.
            Assert.Contains($"== {pages[i]} ==", Do($"tap #{i + 1}"));
            Do("back");
        }

        Do("offline");
        var offline = Do("tap #1");
        Assert.Contains("ALERT Offline: This feature will work online", offline);
        // Offline, the tap raises an alert and the app stays on the dashboard.
        Assert.Contains("== Dashboard ==", offline);
    }

    [Fact]
    public void SetMpinRefusesBadEntriesThenSyncsAndOpensHome()
    {
        SignIn();
        // Saving the water source completes the manager's last pending section.
        var done = Do("tap Fill details", "type Water Source Borewell", "tap Save", "back");
        Assert.DoesNotContain("Pending", done);
        // Five digits are entered in both fields, so the length check fails before the match
        // check.
        Do("tap Set MPIN", "type Enter 6-digit MPIN 12345", "type Confirm 6-digit MPIN 12345");
        Assert.Contains("ALERT Invalid: MPIN must be exactly 6 digits.", Do("tap Save MPIN"));
        Do("type Enter 6-digit MPIN 123456", "type Confirm 6-digit MPIN 654321");
        Assert.Contains("ALERT Mismatch: MPIN and Confirm MPIN do not match.", Do("tap Save MPIN"));

        var home = Do("type Confirm 6-digit MPIN 123456", "tap Save MPIN");

        Assert.Contains("ALERT Success: MPIN saved.", home);
        Assert.Contains("== Home ==", home);
        var user = Assert.Single(Local<Udetail>());
        Assert.True(user.Pincreated);
        // This only shows the stored value no longer contains the plain digits.
        Assert.DoesNotContain("123456", user.MPIN);   // stored hashed
        // The initial sync runs as part of saving the MPIN; the checks that follow count what it
        // stored from the server.
        Assert.Equal(7, Local<ProductionStageMaster>().Count);
        Assert.Equal(7, Local<RemarksMaster>().Count);
        Assert.Equal(["Catla", "Rohu"], Local<HatcherySpeciesMappingLocal>().Select(s => s.SpeciesName).Order());
        Assert.Equal(2, Local<HatcheryPriceLocal>().Count);
        Assert.Equal(1, Assert.Single(Local<HatcheryBroodstockTransaction>()).IsSynced);
        Assert.Equal(50000, Assert.Single(Local<SeedProductionTransaction>()).Quantity);
    }

    [Fact]
    public void MpinLoginAfterARestartNeedsNoServer()
    {
        ReachHome();
        // After a restart the login page offers MPIN sign-in.
        Assert.Contains("#5 button Login with MPIN", Restart());
        // Five wrong MPINs lock MPIN sign-in, across a restart, until a password sign-in.
        for (var pin = 111111; pin <= 111115; pin++)
            Assert.Contains("ALERT Error: Invalid MPIN", Do($"type 6-digit MPIN {pin}", "tap Login with MPIN"));
        // The restart shows the lockout count persists, since even the correct MPIN is then
        // refused.
        Restart();
        Assert.Contains("ALERT Error: Too many wrong MPIN attempts. Please login with your password.",
            Do("type 6-digit MPIN 123456", "tap Login with MPIN"));
        // A password sign-in lifts the lockout.
        Assert.Contains("== Home ==", SignIn());
        Do("tap Logout");
        // An MPIN stored in plain text before MPINs were hashed still signs in, and is then hashed.
        using (var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db")))
            db.Execute("UPDATE Udetail SET MPIN = ?", "123456");
        // Stopping the stub server proves the MPIN sign-ins below are local.
        Server.StopAsync().GetAwaiter().GetResult();

        // Four digits are refused by the length check before any comparison.
        Assert.Contains("ALERT Error: Enter 6-digit MPIN", Do("type 6-digit MPIN 1234", "tap Login with MPIN"));
        Assert.Contains("ALERT Error: Invalid MPIN", Do("type 6-digit MPIN 654321", "tap Login with MPIN"));
        var home = Do("type 6-digit MPIN 123456", "tap Login with MPIN");

        Assert.Contains("== Home ==", home);
        // The home page reports offline with no alert.
        Assert.Contains("Login Status:\nOffline", home);
        Assert.DoesNotContain("ALERT", home);
        // After the plain-text MPIN signs in, the stored value no longer holds the digits.
        Assert.DoesNotContain("123456", Assert.Single(Local<Udetail>()).MPIN);
    }

    [Fact]
    public void HomeOpensEveryTilePushesOnAppearingAndLogsOut()
    {
        // A password-backed session shows Online.
        Assert.Contains("Login Status:\nOnline", ReachHome());
        (string Tile, string Title)[] tiles =
        [
            ("Profile", "Profile"), ("Brooders", "Brooders"), ("Production", "Production"), ("Sales", "Sales"),
            ("Reports", "Production Report"), ("CurrentStock", "Current Stock"), ("Photos", "Photograph")
        ];
        foreach (var (tile, title) in tiles)
        {
            var page = Do($"tap {tile}");
            Assert.Contains($"== {title} ==", page);
            Assert.DoesNotContain("Coming soon", page);
            Assert.DoesNotContain("ALERT Error", page);
            Do("back");
        }

        // An unsynced broodstock row is planted directly in the local database.
        var id = Guid.NewGuid();
        using (var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db")))
            db.Insert(new HatcheryBroodstockTransaction
            {
                Id = id.ToString(), HatcheryId = 1, SpeciesId = 2, MaleCount = 4, AddRemove = 1,
                ProductionMonth = 11, ProductionYear = 2026, CreatedOn = DateTime.UtcNow.ToString("o")
            });
        // Opening Reports and coming back is enough for the app to push the row; afterwards the
        // server has it and the local row is marked synced.
        Do("tap Reports", "back");
        Assert.Contains(State.Broodstock, b => b.Id == id && b.MaleCount == 4);
        Assert.Equal(1, Local<HatcheryBroodstockTransaction>().Single(t => t.Id == id.ToString()).IsSynced);

        Assert.Contains("== Login ==", Do("tap Logout"));
    }

    [Fact]
    public void StageIdMigrationMovesUnsyncedStagesUpOncePerInstall()
    {
        // The phone is disposed before its data folder is deleted, then a fresh database is built
        // holding only seed production rows.
        Phone.Dispose();
        Directory.Delete(DataFolder, true);
        Directory.CreateDirectory(Path.Combine(DataFolder, "AppData"));
        using (var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db")))
        {
            db.CreateTable<SeedProductionTransaction>();
            for (var stage = 1; stage <= 7; stage++)
                db.Insert(new SeedProductionTransaction { Id = $"u{stage}", StageId = stage });
            // One row already synced with stage 3 must be left alone by the migration.
            db.Insert(new SeedProductionTransaction { Id = "synced", StageId = 3, IsSynced = 1 });
        }

        Restart();
        // The second restart must not shift stages again.
        Restart();

        var stages = Local<SeedProductionTransaction>().ToDictionary(t => t.Id, t => t.StageId);
        // Unsynced stages 1 to 6 each move up by one, and stage 7 stays 7, giving [2, 3, 4, 5, 6,
        // 7, 7].
        Assert.Equal([2, 3, 4, 5, 6, 7, 7], Enumerable.Range(1, 7).Select(s => stages[$"u{s}"]));
        Assert.Equal(3, stages["synced"]);
    }
}
