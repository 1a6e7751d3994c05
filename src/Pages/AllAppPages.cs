/*
 * Holds three MAUI pages: a login page, an MPIN setup page and a farmer payment ledger page. The
 * login page binds to its view model and re-checks MPIN availability whenever it appears. The MPIN
 * page checks a six-digit PIN against its confirmation, stores its hash in the local profile row,
 * runs a full initial sync and then swaps the main page for a navigation page rooted at HomePage.
 * The payment page gets AuthService from the app's service container and, when online, loads a
 * farmer's ledger for a date range. It shows the outstanding balance coloured by sign and fills a
 * bound collection, using a loaded flag to decide whether to reload.
 */
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;

namespace VELVELIA.Mobile.Pages {
    public partial class LoginPage : Microsoft.Maui.Controls.ContentPage {
        private readonly LoginViewModel _viewModel;
        public LoginPage(LoginViewModel viewModel) {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }
        /// <summary>
        /// This runs on every appearance, not just after construction, so MPIN availability is
        /// checked again each time the page is shown.
        /// </summary>
        protected override async void OnAppearing() {
            base.OnAppearing();
            await _viewModel.RefreshMpinAvailabilityAsync();
        }
    }
    public partial class SetMPINPage : ContentPage {
        private readonly AuthService _authService;
        private readonly LocalDbContext _localDb;
        private readonly LoginResponse _loginResponse;
        private readonly InitialSyncService _initialSyncService;
        public SetMPINPage(AuthService authService, LocalDbContext localDb, LoginResponse loginResponse, InitialSyncService initialSyncService) {
            InitializeComponent();
            _authService = authService;
            _localDb = localDb;
            _loginResponse = loginResponse;
            _initialSyncService = initialSyncService;
        }
        private async void OnSaveClicked(object? sender, EventArgs e) {
            var mpin = (MpinEntry.Text ?? string.Empty).Trim();
            var confirmMpin = (ConfirmMpinEntry.Text ?? string.Empty).Trim();
            // Trimming happens first, so "123456 " passes. Five digits or any non-digit character
            // is rejected.
            if (mpin.Length != 6 || !mpin.All(char.IsDigit)) {
                await DisplayAlert("Invalid", "MPIN must be exactly 6 digits.", "OK");
                return;
            }
            if (!string.Equals(mpin, confirmMpin, StringComparison.Ordinal)) {
                await DisplayAlert("Mismatch", "MPIN and Confirm MPIN do not match.", "OK");
                return;
            }
            // The store is initialized before its Database handle is read.
            await _localDb.EnsureInitializedAsync();
            var db = _localDb.Database;
            // The profile is a single row with Uid 1. This lookup chooses between insert and
            // update, so saving again overwrites the hash instead of adding a second row.
            var profile = await db.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
            if (profile == null) {
                profile = new Udetail {
                    Uid = 1,
                    MPIN = LoginViewModel.HashMpin(mpin),
                    Pincreated = true
                };
                await db.InsertAsync(profile);
            }
            else {
                profile.MPIN = LoginViewModel.HashMpin(mpin);
                profile.Pincreated = true;
                await db.UpdateAsync(profile);
            }
            // The sync is awaited before the success alert, so success is reported only after the
            // sync finishes.
            await _initialSyncService.SyncAllAsync();
            await DisplayAlert("Success", "MPIN saved.", "OK");
            // A new NavigationPage replaces the current main page and its stack. This happens only
            // when a main page already exists.
            if (Application.Current?.MainPage != null) {
                var home = new HomePage(_loginResponse);
                Application.Current.MainPage = new NavigationPage(home);
            }
        }
    }
}
namespace VELVELIA.Mobile.Pages.Sales {
    public partial class FarmerPaymentDetailsPage : Microsoft.Maui.Controls.ContentPage {
        private readonly int _farmerId;
        private AuthService? _authService;
        private bool _isLoaded;
        /// <summary>
        /// The view receives this collection as ItemsSource once. Reloads clear and refill it, so
        /// the list updates without being reassigned.
        /// </summary>
        private readonly ObservableCollection<PaymentItem> _payments = new ObservableCollection<PaymentItem>();
        public FarmerPaymentDetailsPage(int farmerId, string farmerName, string farmerMobile) {
            InitializeComponent();
            _farmerId = farmerId;
            FarmerNameLabel.Text = farmerName;
            FarmerMobileLabel.Text = farmerMobile;
            ToDatePicker.Date = DateTime.Today;
            FromDatePicker.Date = DateTime.Today.AddDays(-30);
            PaymentsCollectionView.ItemsSource = _payments;
            // Placeholder shown until a ledger loads successfully.
            BalanceLabel.Text = "₹ —";
        }
        protected override async void OnAppearing() {
            base.OnAppearing();
            // The constructor takes no services, so AuthService is fetched from the app handler's
            // service provider each time the page appears. It stays null if the handler or its
            // context is not ready.
            _authService = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<AuthService>();
            // After a successful load, later appearances skip the fetch. A failed load leaves the
            // flag false, so the next appearance tries again.
            if (!_isLoaded) {
                if (_authService == null) {
                    StatusLabel.Text = "Service not available.";
                    return;
                }
                await LoadPaymentsAsync();
            }
        }
        private async void OnApplyClicked(object? sender, EventArgs e) {
            // Equal dates pass this check and give a one-day range.
            if (FromDatePicker.Date > ToDatePicker.Date) {
                await DisplayAlert("Validation", "'From' date cannot be after 'Up To' date.", "OK");
                return;
            }
            // Cleared so that if this load fails, the next appearance retries it.
            _isLoaded = false;
            await LoadPaymentsAsync();
        }
        private async Task LoadPaymentsAsync() {
            if (_authService == null)
                return;
            // The offline path returns before the balance label is reset, so it keeps whatever it
            // showed before.
            if (!AppSession.IsOnlineLogin) {
                StatusLabel.Text = "You are offline. Connect to the internet and try again.";
                StatusLabel.IsVisible = true;
                PaymentsCollectionView.IsVisible = false;
                return;
            }
            StatusLabel.Text = "Loading…";
            StatusLabel.IsVisible = true;
            PaymentsCollectionView.IsVisible = false;
            BalanceLabel.Text = "₹ —";
            BalanceLabel.TextColor = Colors.Grey;
            var result = await _authService.GetFarmerPaymentLedgerAsync(_farmerId, FromDatePicker.Date, ToDatePicker.Date);
            // Cleared before the null check, so a failed load leaves no old rows. The list also
            // stays hidden.
            _payments.Clear();
            if (result == null) {
                StatusLabel.Text = "Could not load payments. Please check your connection and try again.";
                return;
            }
            _isLoaded = true;
            BalanceLabel.Text = $"₹ {result.OutstandingBalance:N2}";
            // Negative balances show red, while zero and positive show green. For example, -250.5
            // becomes "₹ -250.50" in red, with the N2 separators taken from the current culture.
            BalanceLabel.TextColor = result.OutstandingBalance < 0 ? Colors.Red : Colors.Green;
            StatusLabel.IsVisible = false;
            PaymentsCollectionView.IsVisible = true;
            foreach (var p in result.Payments) {
                _payments.Add(new PaymentItem {
                    TransactionDate = p.TransactionDate,
                    Amount = p.Amount,
                    PaymentMode = p.PaymentMode,
                    ReferenceNumber = p.ReferenceNumber,
                    SaleOrderId = p.SaleOrderId
                });
            }
        }
        /// <summary>
        /// Row model for the collection view. Its computed properties give the bound labels
        /// ready-made text.
        /// </summary>
        private sealed class PaymentItem {
            public DateTime? TransactionDate {
                get;
                set;
            }
            public decimal Amount {
                get;
                set;
            }
            public string PaymentMode { get; set; }
            public string? ReferenceNumber {
                get;
                set;
            }
            public int? SaleOrderId {
                get;
                set;
            }
            /// <summary>
            /// The date is converted to local time before formatting, and a missing date shows a
            /// dash.
            /// </summary>
            public string DateDisplay => TransactionDate.HasValue ? TransactionDate.Value.ToLocalTime().ToString("dd-MMM-yyyy") : "—";
            public string AmountDisplay => $"₹ {Amount:N2}";
            public bool HasReference => !string.IsNullOrWhiteSpace(ReferenceNumber);
            /// <summary>
            /// Blank or whitespace references give an empty string, which pairs with HasReference
            /// to hide the line.
            /// </summary>
            public string ReferenceDisplay => HasReference ? "Ref: " + ReferenceNumber : string.Empty;
        }
    }
}
