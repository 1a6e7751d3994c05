/*
 * Runs the sign-in screen in two ways: a password sign-in through AuthService, and an offline
 * sign-in with a six-digit MPIN checked against the local Udetail row with Uid 1. Password sign-in
 * moves LoginStageIndex from 1 to 4 so the stage flags and title can drive a progress view. It
 * also blocks an account whose hatchery or username differs from the stored row, clears the MPIN
 * failure counter, and then either syncs or sends the user to MPIN setup. MPIN sign-in counts
 * failures in Preferences and replaces a plain-text MPIN with a salted PBKDF2 hash. IsBusy is
 * shared by both commands, so one cannot start while the other runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Services;
using SQLite;
using Microsoft.Extensions.DependencyInjection;

namespace VELVELIA.Mobile.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly AuthService _authService;
    private readonly InitialSyncService _initialSyncService;

    // Wrong MPINs are counted across starts; at the limit only a password sign-in resets them.
    private const string MpinFailedAttemptsKey = "MpinFailedAttempts";
    /// <summary>
    /// Allowed attempts run while the stored count is 0 to 4, so five wrong MPINs are recorded and
    /// the sixth try is refused before the MPIN is compared.
    /// </summary>
    private const int MaxMpinAttempts = 5;

    public LoginViewModel(AuthService authService, InitialSyncService initialSyncService)
    {
        _authService = authService;
        _initialSyncService = initialSyncService;
    }

    [ObservableProperty]
    bool isMpinAvailable;

    [ObservableProperty] bool isBusy;

    [ObservableProperty]
    private bool isLoginProgressVisible;

    // 0 = hidden, 1 = Connecting, 2 = Authenticating, 3 = Syncing, 4 = Ready
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Stage1Active))]
    [NotifyPropertyChangedFor(nameof(Stage1Done))]
    [NotifyPropertyChangedFor(nameof(Stage2Pending))]
    [NotifyPropertyChangedFor(nameof(Stage2Active))]
    [NotifyPropertyChangedFor(nameof(Stage2Done))]
    [NotifyPropertyChangedFor(nameof(Stage3Pending))]
    [NotifyPropertyChangedFor(nameof(Stage3Active))]
    [NotifyPropertyChangedFor(nameof(Stage3Done))]
    [NotifyPropertyChangedFor(nameof(Stage4Pending))]
    [NotifyPropertyChangedFor(nameof(Stage4Active))]
    [NotifyPropertyChangedFor(nameof(Stage4Done))]
    [NotifyPropertyChangedFor(nameof(LoginProgressTitle))]
    private int loginStageIndex;

    /// <summary>
    /// For stage n, Pending means the index is below n, Active means it equals n and Done means it
    /// is above n. For example, index 3 gives Stage1Done, Stage2Done, Stage3Active and
    /// Stage4Pending. At index 0 every Active and Done flag is false.
    /// </summary>
    public bool Stage1Active  => LoginStageIndex == 1;
    public bool Stage1Done    => LoginStageIndex > 1;
    public bool Stage2Pending => LoginStageIndex < 2;
    public bool Stage2Active  => LoginStageIndex == 2;
    public bool Stage2Done    => LoginStageIndex > 2;
    public bool Stage3Pending => LoginStageIndex < 3;
    public bool Stage3Active  => LoginStageIndex == 3;
    public bool Stage3Done    => LoginStageIndex > 3;
    public bool Stage4Pending => LoginStageIndex < 4;
    public bool Stage4Active  => LoginStageIndex == 4;
    public bool Stage4Done    => LoginStageIndex > 4;

    /// <summary>
    /// Index 0 and any value outside 1 to 4 fall back to the generic title.
    /// </summary>
    public string LoginProgressTitle => LoginStageIndex switch
    {
        1 => "Connecting to server...",
        2 => "Authenticating...",
        3 => "Syncing data...",
        4 => "Almost ready...",
        _ => "Please wait..."
    };
    

    [ObservableProperty] private string username = string.Empty;
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private string mpin = string.Empty;

    /// <summary>
    /// Any exception, including a database error, leaves IsMpinAvailable false instead of reaching
    /// the caller. CreateTableAsync runs before the query so a new database returns no row rather
    /// than failing.
    /// </summary>
    public async Task RefreshMpinAvailabilityAsync()
    {
        try
        {
            var ctx = new LocalDbContext(); await ctx.EnsureInitializedAsync(); var db = ctx.Database;
            await db.CreateTableAsync<Udetail>();
            var udetail = await db.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
            IsMpinAvailable = udetail != null &&
                            udetail.Pincreated &&
                            !string.IsNullOrWhiteSpace(udetail.MPIN);
        }
        catch { IsMpinAvailable = false; }
    }

    /// <summary>
    /// Does the same test as RefreshMpinAvailabilityAsync but returns the result instead of setting
    /// a property. LoginAsync calls it after EnsureUdetailAsync.
    /// </summary>
    private async Task<bool> IsMpinSetAsync()
    {
        try
        {
            var ctx = new LocalDbContext(); await ctx.EnsureInitializedAsync(); var db = ctx.Database;
            await db.CreateTableAsync<Udetail>();
            var udetail = await db.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
            return udetail != null && udetail.Pincreated && !string.IsNullOrWhiteSpace(udetail.MPIN);
        }
        catch { return false; }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // A second tap is ignored while either login command is running.
        if (IsBusy) return;

        try
        {
            IsBusy = true;

            // Blank input returns before any stage is set, so the progress view never appears; the
            // finally block still clears IsBusy.
            if (string.IsNullOrWhiteSpace(Username) ||
                string.IsNullOrWhiteSpace(Password))
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Error", "Enter username and password", "OK");
                return;
            }

            LoginStageIndex = 1;
            IsLoginProgressVisible = true;

            var result = await _authService.LoginAsync(Username, Password);

            if (!result.Success)
            {
                // On server rejection the progress view is hidden and the stage reset on the main
                // thread before the server's message is shown.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    IsLoginProgressVisible = false;
                    LoginStageIndex = 0;
                    await Application.Current.MainPage.DisplayAlert("Error", result.Message, "OK");
                });
                return;
            }

            LoginStageIndex = 2;
            await Task.Delay(300); // brief pause so user sees step 2

            // This branch returns before the hatchery check, the online-session flag and the MPIN
            // counter reset, so a temporary-password sign-in leaves an MPIN lockout in place.
            if (result.Data.IsTempPassword)
            {
                // Temp password — no MPIN setup needed, send to change password
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    IsLoginProgressVisible = false;
                    LoginStageIndex = 0;
                    Application.Current.MainPage = new NavigationPage(
                        ActivatorUtilities
                            .CreateInstance<Pages.ChangePasswordPage>(
                                Application.Current.Handler.MauiContext.Services));
                });
                return;
            }

            // Hatchery ID mismatch guard — block login with a different account
            var guardCtx = new LocalDbContext(); await guardCtx.EnsureInitializedAsync();
            // The guard compares against the stored row. A different HatcheryID or username blocks
            // sign-in, though the username check ignores case, so "Admin" stored and "admin"
            // returned passes. With no stored row, as on a device's first sign-in, nothing is
            // blocked.
            var existingUdetail = await guardCtx.Database
                .Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
            if (existingUdetail != null &&
                (existingUdetail.HatcheryID != result.Data.HatcheryId ||
                 !string.Equals(existingUdetail.Username, result.Data.Username, StringComparison.OrdinalIgnoreCase)))
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    IsLoginProgressVisible = false;
                    LoginStageIndex = 0;
                    await Application.Current.MainPage.DisplayAlert(
                        "Wrong Hatchery",
                        "This app is profiled with another hatchery.\n\n" +
                        "Please uninstall and reinstall the app.\n\n" +
                        "⚠ Warning: Any unsynced data from the current hatchery will be lost.",
                        "OK");
                });
                return;
            }

            // These run only after the guard passes, so only a password sign-in that passes the
            // guard clears the MPIN lockout.
            AppSession.IsOnlineLogin = true;
            Preferences.Default.Remove(MpinFailedAttemptsKey);
            await _initialSyncService.EnsureUdetailAsync(result.Data);

            // Runs after EnsureUdetailAsync, so it reads the row as it stands once that call has
            // finished.
            bool mpinSet = await IsMpinSetAsync();

            LoginStageIndex = 3;

            // A full sync runs only when an MPIN already exists. Otherwise a short delay keeps the
            // Syncing stage visible before the user is sent to MPIN setup.
            if (mpinSet)
                await _initialSyncService.SyncAllAsync();
            else
                await Task.Delay(400);

            LoginStageIndex = 4;
            await Task.Delay(500); // brief pause on "Almost ready" before switching
            // Login success — show MPIN setup only if MPIN not already set
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsLoginProgressVisible = false;
                LoginStageIndex = 0;
                Username = string.Empty;
                Password = string.Empty;
                // mpinSet picks the next page: HomePage when an MPIN exists, FirstloginPage
                // otherwise. The entered credentials are cleared before the page is swapped.
                Application.Current.MainPage = mpinSet
                    ? new NavigationPage(new Pages.HomePage(result.Data))
                    : new NavigationPage(new Pages.FirstloginPage(result.Data));
            });
        }
        catch (Exception ex)
        {
            // Any exception, including one from the sync, hides the progress view and resets the
            // stage so the screen does not stay stuck on a stage.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                IsLoginProgressVisible = false;
                LoginStageIndex = 0;
                await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LoginWithMpinAsync()
    {
        if (IsBusy) return;

        try
        {
            IsBusy = true;

            // Null becomes empty and surrounding spaces are removed. Only the length is checked
            // here, and it must be exactly 6.
            string entered = (Mpin ?? string.Empty).Trim();
            if (entered.Length != 6)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Error", "Enter 6-digit MPIN", "OK");
                return;
            }

            var ctx = new LocalDbContext(); await ctx.EnsureInitializedAsync(); var db = ctx.Database;
            await db.CreateTableAsync<Udetail>();

            var udetail = await db.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);

            if (udetail == null ||
                !udetail.Pincreated ||
                string.IsNullOrWhiteSpace(udetail.MPIN))
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Error", "MPIN not set. Please set MPIN from Dashboard.", "OK");
                return;
            }

            // The count lives in Preferences rather than in this object, so it survives app
            // restarts. It is read before the MPIN is compared so a locked state never reaches the
            // comparison.
            int failedAttempts = Preferences.Default.Get(MpinFailedAttemptsKey, 0);
            if (failedAttempts >= MaxMpinAttempts)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Error", "Too many wrong MPIN attempts. Please login with your password.", "OK");
                return;
            }

            if (!MpinMatches(udetail.MPIN, entered))
            {
                // Only a mismatch increments the count; a correct MPIN removes the count entirely
                // on the next line.
                Preferences.Default.Set(MpinFailedAttemptsKey, failedAttempts + 1);
                await Application.Current.MainPage.DisplayAlert(
                    "Error", "Invalid MPIN", "OK");
                return;
            }
            Preferences.Default.Remove(MpinFailedAttemptsKey);

            // An MPIN saved in plain text before MPINs were hashed is hashed on its first use.
            if (!udetail.MPIN.Contains(':'))
            {
                // The entered value equals the stored plain text at this point, since MpinMatches
                // compared them directly. Hashing it here gives the row the salt:hash form, so
                // later checks take the PBKDF2 path.
                udetail.MPIN = HashMpin(entered);
                await db.UpdateAsync(udetail);
            }

            // No server call is made, so Token is empty and the session data comes only from the
            // stored row. Null names become empty strings.
            var data = new LoginResponse
            {
                Token = string.Empty,
                HatcheryId = udetail.HatcheryID,
                HatcheryName = udetail.HatcheryName ?? string.Empty,
                Username = udetail.Username ?? string.Empty,
                IsTempPassword = false
            };

            // Marks the session as offline, the opposite of the password path.
            AppSession.IsOnlineLogin = false;
            Application.Current.MainPage = new NavigationPage(new Pages.HomePage(data));
        }
        catch (Exception ex)
        {
            // The MPIN path never shows the progress view, so only an alert is needed here.
            await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The stored form of an MPIN: a random salt and its PBKDF2 hash, both Base64, joined by ':'.</summary>
    internal static string HashMpin(string mpin)
    {
        // A new 16-byte salt on every call means the same MPIN gives a different stored string
        // each time. It also means the hash must be checked through MpinMatches, never by
        // comparing stored strings.
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(DeriveMpinHash(mpin, salt))}";
    }

    /// <summary>Compares an entered MPIN with the stored one; a stored value without ':' is an MPIN saved in plain text.</summary>
    private static bool MpinMatches(string stored, string entered)
    {
        // Base64 never contains ':', so a hashed value splits into exactly two parts. Any other
        // count is treated as plain text and compared ordinally.
        var parts = stored.Split(':');
        if (parts.Length != 2)
            return string.Equals(stored, entered, StringComparison.Ordinal);
        var hash = DeriveMpinHash(entered, Convert.FromBase64String(parts[0]));
        // The Base64 salt is decoded and the entered MPIN is hashed with it. FixedTimeEquals then
        // compares the result with the decoded stored hash without stopping at the first differing
        // byte.
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
    }

    /// <summary>
    /// The iteration count, algorithm and 32-byte length must match the values used when the MPIN
    /// was stored. Changing any of them makes every existing stored hash fail to match.
    /// </summary>
    private static byte[] DeriveMpinHash(string mpin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(mpin, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
