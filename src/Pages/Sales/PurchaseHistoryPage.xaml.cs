/*
 * Shows one farmer's sale orders for a chosen date range, with a detail overlay for a single
 * order. The constructor fills the header, sets a default range and binds the list to _orders.
 * OnAppearing gets AuthService from the app's service provider and loads the orders until one load
 * succeeds, and Apply reloads on demand. LoadOrdersAsync turns each returned order into a summary
 * item for the list, and View Details draws that item's lines and payments into the overlay.
 */
using System.Collections.ObjectModel;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace VELVELIA.Mobile.Pages.Sales;

public partial class PurchaseHistoryPage : ContentPage
{
    private readonly int _farmerId;
    private readonly string _farmerName;
    private readonly string _farmerMobile;
    private AuthService? _authService;
    /// <summary>
    /// Set only after a fetch returns data, so OnAppearing tries again on every appearance until
    /// one load works; after that, coming back to the page keeps the current list.
    /// </summary>
    private bool _isLoaded;

    /// <summary>
    /// Display wrapper for one order; the Display properties are worked out again on every read, so
    /// they always match the stored values.
    /// </summary>
    private sealed class OrderSummaryItem
    {
        public int SaleOrderId { get; set; }
        public DateTime? SaleDate { get; set; }
        public decimal TotalAmount { get; set; }
        public string? PaymentMode { get; set; }
        public List<FarmerOrderItemMobileDto> Items { get; set; } = new();
        public List<FarmerOrderPaymentMobileDto> Payments { get; set; } = new();

        public string OrderIdDisplay => $"Order #{SaleOrderId}";
        /// <summary>
        /// ToLocalTime treats a value whose Kind is Utc or Unspecified as UTC and leaves a Local
        /// value as it is; a missing date shows "-".
        /// </summary>
        public string SaleDateDisplay => SaleDate.HasValue ? SaleDate.Value.ToLocalTime().ToString("dd-MMM-yyyy") : "-";
        public string AmountDisplay => $"Rs {TotalAmount:N2}";
    }

    private readonly ObservableCollection<OrderSummaryItem> _orders = new();

    public PurchaseHistoryPage(int farmerId, string farmerName, string farmerMobile)
    {
        InitializeComponent();
        _farmerId    = farmerId;
        _farmerName  = farmerName;
        _farmerMobile = farmerMobile;

        FarmerNameLabel.Text   = farmerName;
        FarmerMobileLabel.Text = farmerMobile;

        ToDatePicker.Date   = DateTime.Today;
        // The default range covers the 30 days up to today, and both ends use the date picked
        // without a time part.
        FromDatePicker.Date = DateTime.Today.AddDays(-30);

        OrdersCollectionView.ItemsSource = _orders;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Resolve AuthService from the MAUI service provider
        _authService = Application.Current?.Handler?.MauiContext?.Services.GetService<AuthService>();

        // The service is looked up on every appearance, but the load is skipped once a load has
        // succeeded.
        if (!_isLoaded)
        {
            // With no service the page stays empty; Apply still calls LoadOrdersAsync, which then
            // returns at once.
            if (_authService == null)
            {
                StatusLabel.Text = "Service not available.";
                return;
            }
            await LoadOrdersAsync();
        }
    }

    private async void OnApplyClicked(object? sender, EventArgs e)
    {
        if (FromDatePicker.Date > ToDatePicker.Date)
        {
            await DisplayAlert("Validation", "'From' date cannot be after 'Up To' date.", "OK");
            return;
        }
        await LoadOrdersAsync();
    }

    private async Task LoadOrdersAsync()
    {
        if (_authService == null) return;

        // Purchase history is online-only — block while in offline session
        if (!AppSession.IsOnlineLogin)
        {
            StatusLabel.Text              = "You are offline. Connect to the internet and try again.";
            StatusLabel.IsVisible         = true;
            OrdersCollectionView.IsVisible = false;
            return;
        }

        StatusLabel.Text          = "Loading…";
        StatusLabel.IsVisible     = true;
        OrdersCollectionView.IsVisible = false;

        // A null result means the fetch failed, while an empty list is a valid result with no
        // orders.
        var data = await _authService.GetFarmerOrderHistoryAsync(_farmerId, FromDatePicker.Date, ToDatePicker.Date);

        // Cleared before the null check, so a failed reload also removes the earlier results, and
        // the status label, still visible from "Loading…", shows the error.
        _orders.Clear();

        if (data == null)
        {
            StatusLabel.Text      = "Could not load orders. Please check your connection and try again.";
            return;
        }

        _isLoaded             = true;
        StatusLabel.IsVisible = false;
        OrdersCollectionView.IsVisible = true;

        foreach (var o in data)
            _orders.Add(new OrderSummaryItem
            {
                SaleOrderId = o.SaleOrderId,
                SaleDate    = o.SaleDate,
                TotalAmount = o.TotalAmount,
                PaymentMode = o.PaymentMode,
                Items       = o.Items,
                Payments    = o.Payments,
            });
    }

    // ── Detail Dialog ────────────────────────────────────────────────────────

    private void OnViewDetailsClicked(object? sender, EventArgs e)
    {
        // Each row's button takes its BindingContext from the row's item, so this finds the order
        // that was tapped.
        if (sender is not Button btn || btn.BindingContext is not OrderSummaryItem order) return;

        ShowDetailDialog(order);
    }

    private void ShowDetailDialog(OrderSummaryItem order)
    {
        DialogTitleLabel.Text = $"Order #{order.SaleOrderId}  —  {order.SaleDateDisplay}";
        DialogTotalLabel.Text = $"Rs {order.TotalAmount:N2}";

        // Clearing first stops the rows of an order viewed earlier from piling up when the dialog
        // opens again.
        DialogItemsLayout.Children.Clear();

        foreach (var item in order.Items)
        {
            // Species and stage split the leftover width equally, and quantity, rate and amount
            // take the width of their text and are right-aligned.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
                ColumnSpacing = 4,
            };

            row.Add(MakeCell(item.SpeciesName ?? "-", 0));
            row.Add(MakeCell(item.Stage ?? "-", 1));
            row.Add(MakeCell($"{item.Quantity:N0}", 2, TextAlignment.End));
            row.Add(MakeCell($"{item.Rate:N2}", 3, TextAlignment.End));
            row.Add(MakeCell($"{item.Amount:N2}", 4, TextAlignment.End));

            DialogItemsLayout.Children.Add(row);
        }

        // Payments section — total paid and the payment modes used
        var totalPaid = order.Payments.Sum(p => p.Amount);
        // For example, payments of 500 and 300, both by Cash, give "Paid (Cash)" and Rs 800.00. No
        // payments, or a sum of zero or less, shows "On Credit". TotalAmount isn't compared, so a
        // part payment also shows as Paid.
        if (totalPaid > 0)
        {
            var payModes = string.Join(", ", order.Payments.Select(p => p.PaymentMode).Distinct());
            DialogPaymentLabel.Text      = $"Paid ({payModes})";
            DialogPaymentValueLabel.Text = $"Rs {totalPaid:N2}";
            DialogPaymentValueLabel.TextColor = Colors.Green;
        }
        else
        {
            DialogPaymentLabel.Text           = "Payment Status";
            DialogPaymentValueLabel.Text      = "On Credit";
            DialogPaymentValueLabel.TextColor = Colors.OrangeRed;
        }

        // The overlay stays open until OnCloseDialogClicked hides it.
        DialogOverlay.IsVisible = true;
    }

    private static Label MakeCell(string text, int column,
        TextAlignment align = TextAlignment.Start)
    {
        var lbl = new Label
        {
            Text                  = text,
            FontSize              = 12,
            HorizontalTextAlignment = align,
            VerticalOptions       = LayoutOptions.Center,
        };
        // Only the column is set, so every cell sits in the grid's single implicit row.
        Grid.SetColumn(lbl, column);
        return lbl;
    }

    private void OnCloseDialogClicked(object? sender, EventArgs e)
    {
        DialogOverlay.IsVisible = false;
    }

    private async void OnPaymentDetailClicked(object? sender, EventArgs e)
    {
        // Opens the payment page for the same farmer on top of this one, and this page keeps its
        // list when the user comes back.
        await Navigation.PushAsync(new FarmerPaymentDetailsPage(_farmerId, _farmerName, _farmerMobile));
    }
}
