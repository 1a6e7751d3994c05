using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SQLite;
using VELVELIA.Device;
using VELVELIA.StubServer;
using Backend = VELVELIA.StubServer.StubServer;

// MAUI keeps static state, so one app runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELVELIA.Mobile.Tests;

/// <summary>
/// Each test gets the stub server, in-process on a free loopback port with its seed, and a phone
/// with a fresh data folder, driven by the device's typed commands.
/// </summary>
public abstract class AppTest : IDisposable
{
    protected readonly WebApplication Server;
    protected readonly ServerState State;
    protected readonly string ApiUrl;
    protected readonly string DataFolder = Directory.CreateTempSubdirectory("velvelia-test-").FullName;
    protected PhoneDevice Phone;

    protected AppTest()
    {
        Server = Backend.Create(["--urls", "http://127.0.0.1:0"]);
        Server.StartAsync().GetAwaiter().GetResult();
        ApiUrl = Server.Urls.First();
        State = Server.Services.GetRequiredService<ServerState>();
        Phone = PhoneDevice.Start(ApiUrl, DataFolder);
    }

    /// <summary>Runs the commands in turn and returns all they printed.</summary>
    protected string Do(params string[] commands) => string.Concat(commands.Select(Phone.Do));

    protected string SignIn(string user = "manager", string password = "Hatch@123")
        => Do($"type Username {user}", $"type Password {password}", "tap Login");

    /// <summary>Signs in as the seeded manager, fills the one pending profile section, sets the MPIN 123456 and returns Home's screen.</summary>
    protected string ReachHome()
    {
        SignIn();
        Do("tap Fill details", "type Water Source Borewell", "tap Save", "back", "tap Set MPIN",
            "type Enter 6-digit MPIN 123456", "type Confirm 6-digit MPIN 123456");
        var home = Do("tap Save MPIN");
        Assert.Contains("== Home ==", home);
        return home;
    }

    /// <summary>Closes the app and starts it again on the same data, as after a restart of the phone.</summary>
    protected string Restart()
    {
        Phone.Dispose();
        Phone = PhoneDevice.Start(ApiUrl, DataFolder);
        return Phone.Screen;
    }

    /// <summary>Reads the app's SQLite database.</summary>
    protected List<T> Local<T>() where T : new()
    {
        using var db = new SQLiteConnection(Path.Combine(DataFolder, "AppData", "velvelia_local.db"));
        return db.Table<T>().ToList();
    }

    public void Dispose()
    {
        Phone.Dispose();
        Server.StopAsync().GetAwaiter().GetResult();
        Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
