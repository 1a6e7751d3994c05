namespace VELVELIA.Mobile.Services;

/// <summary>
/// State of the current sign-in: true after a password login against the server, false after an
/// offline MPIN login or a logout.
/// </summary>
public static class AppSession
{
    public static bool IsOnlineLogin { get; set; }
}
