using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Tests;

public class SignInTests : AppTest
{
    [Fact]
    public void PasswordLoginReachesTheDashboardWithTheServersStatus()
    {
        Assert.Contains("== Login ==", Phone.Screen);
        var dashboard = SignIn();

        Assert.Contains("== Dashboard ==", dashboard);
        Assert.Contains("Green Valley Fish Seed Hatchery", dashboard);
        Assert.Contains("Water Source\nPending\n#1 button Fill details", dashboard);
        Assert.Contains("Coordinates\nDone", dashboard);
        var user = Assert.Single(Local<Udetail>());
        Assert.Equal(("manager", 1, false), (user.Username, user.HatcheryID, user.Pincreated));
    }
}
