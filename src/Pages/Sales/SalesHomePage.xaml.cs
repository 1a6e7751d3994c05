/*
 * Loads the farmer list each time the page appears, but only in a session that signed in online;
 * each row's buttons carry their farmer as binding context, which is handed to the page they push.
 */
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;

namespace VELVELIA.Mobile.Pages.Sales;

/// <summary>
/// The way into sales: pricing, and the hatchery's farmers with their payments and purchases.
/// </summary>
public partial class SalesHomePage : ContentPage
{
    public SalesHomePage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Farmers come from the server only, so an offline session shows a message instead.
        if (!AppSession.IsOnlineLogin)
        {
            StatusLabel.Text = "You are offline. Connect to the internet and try again.";
            StatusLabel.IsVisible = true;
            return;
        }

        // The backend client is taken from the app's service container; if it can't be reached the
        // page shows the load failure message.
        var authService = Application.Current?.Handler?.MauiContext?.Services.GetService<AuthService>();
        var farmers = authService == null ? null : await authService.GetFarmersAsync();
        // An online session that has since lost its connection lands here, since GetFarmersAsync
        // returns null on any failure.
        if (farmers == null)
        {
            StatusLabel.Text = "Could not load farmers. Please check your connection and try again.";
            StatusLabel.IsVisible = true;
            return;
        }

        StatusLabel.IsVisible = false;
        FarmersCollectionView.ItemsSource = farmers;
    }

    private async void OnPricingClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new PricingPage());
    }

    private async void OnReceivePaymentClicked(object? sender, EventArgs e)
    {
        // Only a button whose row is bound to a FarmerDto opens a page; any other sender is
        // ignored.
        if (sender is Button { BindingContext: FarmerDto farmer })
            await Navigation.PushAsync(new PaymentTransactionPage(farmer.FarmerId, farmer.FarmerCode, farmer.FarmerName));
    }

    private async void OnPurchaseHistoryClicked(object? sender, EventArgs e)
    {
        if (sender is Button { BindingContext: FarmerDto farmer })
            await Navigation.PushAsync(new PurchaseHistoryPage(farmer.FarmerId, farmer.FarmerName, farmer.Mobile));
    }
}
