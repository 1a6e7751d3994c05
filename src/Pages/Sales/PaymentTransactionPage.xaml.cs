/*
 * Records money received from one farmer against that farmer's outstanding balance. The
 * constructor fixes the farmer identity and the payment modes. OnAppearing resolves AuthService
 * and loads the account summary, whose outstanding balance is cached in a field that the save
 * handler checks amounts against. A successful save resets the form and reloads the summary. It
 * then builds and shares a PDF receipt using the balance captured before that reload.
 */
using VELVELIA.Mobile.Models;
using System.Net.Http.Json;

namespace VELVELIA.Mobile.Pages.Sales;

public partial class PaymentTransactionPage : ContentPage
{
    private readonly int _farmerId;
    private readonly string _farmerName;
    private readonly string _farmerCode;
    private AuthService _authService;
    /// <summary>
    /// Cached from the latest summary load, and set to 0 when loading fails, which makes
    /// OnSaveClicked reject every payment.
    /// </summary>
    private decimal _outstandingBalance;

    public PaymentTransactionPage(int farmerId, string farmerCode, string farmerName)
    {
        InitializeComponent();

        _farmerId = farmerId;
        _farmerName = farmerName;
        _farmerCode = farmerCode;

        FarmerInfoLabel.Text = $"{farmerName} ({farmerCode})";
        FarmerNameLabel.Text = $"Farmer: {farmerName} ({farmerCode})";

        // These strings are compared elsewhere by text: only "Cash" hides the reference field and
        // sends no reference number.
        PaymentModePicker.ItemsSource = new List<string> { "Cash", "UPI", "BankTransfer", "Cheque" };
        PaymentModePicker.SelectedIndex = 0;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Looked up each time the page appears. If it is missing, the summary is never loaded and
        // OnSaveClicked returns without any message.
        _authService = Application.Current?.Handler?.MauiContext?.Services.GetService<AuthService>();
        if (_authService == null)
        {
            await DisplayAlert("Error", "Payment service not available", "OK");
            return;
        }

        await LoadSummaryAsync();
    }

    private async Task LoadSummaryAsync()
    {
        MessageLabel.Text = "Loading...";

        var summary = await _authService.GetFarmerAccountSummaryAsync(_farmerId);
        if (summary == null)
        {
            MessageLabel.Text = "Unable to load farmer account.";
            _outstandingBalance = 0;
            OutstandingBalanceLabel.Text = "Rs 0";
            LastTransactionFrame.IsVisible = false;
            return;
        }

        _outstandingBalance = summary.OutstandingBalance;
        OutstandingBalanceLabel.Text = $"Rs {_outstandingBalance:0.##}";

        if (summary.LastTransactionDateUtc.HasValue)
        {
            LastTransactionFrame.IsVisible = true;
            // The UTC timestamp is shown in device local time, e.g. "05-Mar-2024 14:30".
            LastTransactionDateLabel.Text = summary.LastTransactionDateUtc.Value.ToLocalTime().ToString("dd-MMM-yyyy HH:mm");
            LastTransactionAmountLabel.Text = $"Rs {summary.LastTransactionAmount:0.##}";
        }
        else
        {
            LastTransactionFrame.IsVisible = false;
        }

        MessageLabel.Text = string.Empty;
    }

    private void OnPaymentModeChanged(object sender, EventArgs e)
    {
        var selectedMode = PaymentModePicker.SelectedItem as string;
        var isCash = string.Equals(selectedMode, "Cash", StringComparison.OrdinalIgnoreCase);
        // The match ignores case. A null selection counts as non-cash, so the reference field
        // stays visible.
        ReferenceEntryBorder.IsVisible = !isCash;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (_authService == null)
        {
            return;
        }

        // Empty or unparsable text becomes 0 and is rejected by the amount check below. Parsing
        // follows the current culture's number format.
        if (!decimal.TryParse(ReceiveAmountEntry.Text, out var amount))
        {
            amount = 0;
        }

        if (amount <= 0)
        {
            await DisplayAlert("Validation", "Enter valid receive amount", "OK");
            return;
        }

        if (_outstandingBalance <= 0)
        {
            await DisplayAlert("Validation", "Outstanding balance is 0. Cannot receive money.", "OK");
            return;
        }

        // With a balance of 500, an amount of 600 is rejected, while 500 is accepted and clears
        // the balance.
        if (amount > _outstandingBalance)
        {
            await DisplayAlert("Validation", "Payment should not be greater than Outstanding Balance", "OK");
            return;
        }

        // A null selection is treated as Cash, which skips the reference requirement.
        var mode = PaymentModePicker.SelectedItem as string ?? "Cash";
        var isCash = string.Equals(mode, "Cash", StringComparison.OrdinalIgnoreCase);
        var reference = ReferenceEntry.Text?.Trim();

        if (!isCash && string.IsNullOrWhiteSpace(reference))
        {
            await DisplayAlert("Validation", "Reference Number is required for non-cash payments", "OK");
            return;
        }

        // Disabling the button blocks a second submit while the request is pending. Both the
        // failure path and the success path enable it again.
        SaveButton.IsEnabled = false;
        MessageLabel.Text = "Saving...";

        var request = new CreateReceivePaymentMobileDto
        {
            FarmerId = _farmerId,
            PaymentMode = mode,
            ReferenceNumber = isCash ? null : reference,
            Amount = amount,
            Remarks = $"Receive payment from {_farmerName} ({_farmerCode})"
        };

        var result = await _authService.CreateReceivePaymentAsync(request);
        if (result == null)
        {
            SaveButton.IsEnabled = true;
            MessageLabel.Text = string.Empty;
            await DisplayAlert("Error", "Unable to save payment", "OK");
            return;
        }

        ReceiveAmountEntry.Text = string.Empty;
        ReferenceEntry.Text = string.Empty;
        ReferenceEntryBorder.IsVisible = false;
        // Index 0 is "Cash", matching the hidden reference field set just above.
        PaymentModePicker.SelectedIndex = 0;

        await DisplayAlert("Success", $"Payment saved. New Balance: Rs {result.NewBalance:0.##}", "OK");
        SaveButton.IsEnabled = true;
        // Captured before the reload, because LoadSummaryAsync overwrites the field with the
        // post-payment balance and the receipt needs the earlier one.
        var previousOutstanding = _outstandingBalance;
        await LoadSummaryAsync();

        await GenerateAndSharePaymentReceiptAsync(result, amount, mode, reference, previousOutstanding);
    }

    private async Task GenerateAndSharePaymentReceiptAsync(CreateReceivePaymentResultMobileDto result, decimal amountPaid, string mode, string? reference, decimal previousOutstanding)
    {
        // Any exception from fetching the profile, generating the PDF or sharing it is caught and
        // dropped. The payment is already saved at this point and the user sees no error.
        try
        {
            // The profile may be null, in which case the receipt has an empty hatchery name and no
            // block.
            var hatcheryProfile = await _authService.GetHatcheryProfileAsync();

            var receiptDto = new PaymentReceiptDto
            {
                TransactionId = result.TransactionId,
                PaymentDate = DateTime.Now,
                FarmerName = _farmerName,
                FarmerCode = _farmerCode,
                HatcheryName = hatcheryProfile?.HatcheryName ?? string.Empty,
                Block = hatcheryProfile?.Address,
                District = null,
                PaymentMode = mode,
                ReferenceNumber = reference,
                AmountPaid = amountPaid,
                PreviousOutstanding = previousOutstanding,
                NewBalance = result.NewBalance
            };

            var pdfBytes = await Services.PdfReceiptService.GeneratePaymentReceiptAsync(receiptDto);
            // The file name is keyed by the transaction id, so each payment gets its own receipt
            // file.
            var fileName = $"PaymentReceipt_{result.TransactionId}.pdf";
            await Services.PdfReceiptService.SharePdfAsync(fileName, pdfBytes);
        }
        catch (Exception)
        {
        }
    }
}
