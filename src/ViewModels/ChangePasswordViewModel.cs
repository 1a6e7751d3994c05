/*
 * Backs a change-password screen. The command checks that all three fields are filled in and that
 * the two new entries match exactly, then calls AuthService. On failure it shows the service's
 * message; on success it shows a notice and quits the app.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.ViewModels
{
    public partial class ChangePasswordViewModel : ObservableObject
    {
        private readonly AuthService _authService;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private string currentPassword = string.Empty;

        [ObservableProperty]
        private string newPassword = string.Empty;

        [ObservableProperty]
        private string confirmNewPassword = string.Empty;

        public ChangePasswordViewModel(AuthService authService)
        {
            _authService = authService;
        }

        /// <summary>
        /// Returns true only when the local user row with Uid 1 exists, has Pincreated set and has
        /// a non-blank MPIN. Any exception during initialization or the query yields false instead
        /// of propagating.
        /// </summary>
        private static async Task<bool> IsMpinSetAsync()
        {
            try
            {
                var context = new LocalDbContext();
                await context.EnsureInitializedAsync();
                var db = context.Database;
                // Creating the table first keeps the query from failing on a fresh database.
                await db.CreateTableAsync<Udetail>();
                var session = await db.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
                return session is not null && session.Pincreated && !string.IsNullOrWhiteSpace(session.MPIN);
            }
            catch
            {
                return false;
            }
        }

        [RelayCommand]
        private async Task ChangePasswordAsync()
        {
            // Drops repeat invocations while a change is still running.
            if (IsBusy)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(CurrentPassword) || string.IsNullOrWhiteSpace(NewPassword) || string.IsNullOrWhiteSpace(ConfirmNewPassword))
            {
                await Application.Current.MainPage.DisplayAlert("Error", "All fields are required.", "OK");
                return;
            }

            // The ordinal comparison treats any difference in case or culture as a mismatch.
            if (!string.Equals(NewPassword, ConfirmNewPassword, StringComparison.Ordinal))
            {
                await Application.Current.MainPage.DisplayAlert("Error", "New passwords do not match.", "OK");
                return;
            }

            try
            {
                // IsBusy is set inside the try so the finally clears it after success, a failure
                // result or an exception from the service.
                IsBusy = true;

                var changeResult = await _authService.ChangePasswordAsync(CurrentPassword, NewPassword);
                if (!changeResult.Success)
                {
                    await Application.Current.MainPage.DisplayAlert("Error", changeResult.Message, "OK");
                    return;
                }

                await Application.Current.MainPage.DisplayAlert("Success", "Password successfully changed. The app will now close.", "OK");
                // Quit runs only after the awaited alert is dismissed.
                Application.Current.Quit();
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// LoginResponse stays null unless the caller supplies one.
    /// </summary>
    public sealed record ChangePasswordResult(bool Success, string Message, LoginResponse? LoginResponse = null);
}
