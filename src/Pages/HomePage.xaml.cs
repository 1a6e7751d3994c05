/*
 * Home screen shown after login, with an online/offline status label and a grid of tiles that open
 * the app's feature pages. The constructor keeps the login response, resolves the push sync
 * service from the app's service container and sets the status label from AppSession. Each time
 * the page appears, an online session pushes unsynced changes, and any failure is only logged.
 * Tile clicks are routed by the button's CommandParameter string: most targets are taken from the
 * container or built with ActivatorUtilities, while Dashboard and Sales are constructed directly.
 * Logout clears the online flag and swaps the main page for the login page.
 */
using VELVELIA.Mobile.Pages.Brooders;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Pages;
using VELVELIA.Mobile.Pages.Profile;
using VELVELIA.Mobile.Pages.Production;
using Microsoft.Extensions.DependencyInjection;
using VELVELIA.Mobile.Services;
using Microsoft.Maui.Graphics;
using VELVELIA.Mobile.Pages.Reports;

namespace VELVELIA.Mobile.Pages;

public partial class HomePage : ContentPage
{
    /// <summary>
    /// Used here only to hand to the Dashboard page.
    /// </summary>
    private readonly LoginResponse? _loginResponse;
    private readonly PushSyncService _pushSyncService;

    public HomePage(LoginResponse loginResponse)
    {
        InitializeComponent();
        _loginResponse = loginResponse;

        // Resolved from the current MAUI context rather than through the constructor; if any link
        // in the chain is null or the service is not registered, construction throws, so the page
        // cannot exist without the service.
        _pushSyncService = Application.Current?.Handler?.MauiContext?.Services.GetService<PushSyncService>()
            ?? throw new InvalidOperationException("PushSyncService not available");

        // Runs only here; OnAppearing does not call it, so the label shows the session state from
        // when the page was built.
        UpdateLoginStatus();
    }

    /// <summary>
    /// async void because it overrides a lifecycle method; AutoSyncIfOnlineAsync catches its own
    /// exceptions. It runs on every appearance, including each return from a page pushed from the
    /// tiles.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Auto-push unsynced changes when online.
        await AutoSyncIfOnlineAsync();
    }

    private void UpdateLoginStatus()
    {
        if (AppSession.IsOnlineLogin)
        {
            StatusValueLabel.Text = "Online";
            StatusValueLabel.TextColor = Colors.Green;
        }
        else
        {
            StatusValueLabel.Text = "Offline";
            StatusValueLabel.TextColor = Colors.Red;
        }
    }

    private async Task AutoSyncIfOnlineAsync()
    {
        // Offline logins skip the push entirely.
        if (!AppSession.IsOnlineLogin)
            return;

        try
        {
            // A failure goes only to debug output, with no retry and no message to the user; the
            // next appearance tries again.
            await _pushSyncService.PushAllAsync();
        }
        catch (Exception ex)
        {
            // Do not block the UI on app resume.
            System.Diagnostics.Debug.WriteLine($"[HomePage] Auto sync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The sender must be an ImageButton with a string CommandParameter, otherwise the click is
    /// silently ignored. The case labels must match the XAML values exactly, because the string
    /// comparison is case-sensitive; any unmatched value shows the "Coming soon" alert.
    /// </summary>
    private async void OnTileClicked(object? sender, EventArgs e)
    {
        if (sender is not ImageButton button)
            return;

        var target = button.CommandParameter as string;
        if (target is null)
        {
            return;
        }

        switch (target)
        {
            case "Dashboard":
                await Navigation.PushAsync(new FirstloginPage(_loginResponse!));
                break;
            case "Profile":
                var services = Application.Current?.Handler?.MauiContext?.Services;
                if (services == null)
                {
                    await DisplayAlert("Error", "Unable to open Profile", "OK");
                    break;
                }

                // GetService returns null when the page is not registered; ActivatorUtilities then
                // builds it, filling constructor parameters from the same container. The tiles
                // below repeat this pattern with their own error text.
                var profilePage = services.GetService<ProfileUpdatePage>()
                                  ?? ActivatorUtilities.CreateInstance<ProfileUpdatePage>(services);

                await Navigation.PushAsync(profilePage);
                break;
            case "Brooders":
                var brooderServices = Application.Current?.Handler?.MauiContext?.Services;
                if (brooderServices == null)
                {
                    await DisplayAlert("Error", "Unable to open Brooders", "OK");
                    break;
                }

                var brooderPage = brooderServices.GetService<BrooderManagementPage>()
                                  ?? ActivatorUtilities.CreateInstance<BrooderManagementPage>(brooderServices);

                await Navigation.PushAsync(brooderPage);
                break;
            case "Production":
                var productionServices = Application.Current?.Handler?.MauiContext?.Services;
                if (productionServices == null)
                {
                    await DisplayAlert("Error", "Unable to open Production", "OK");
                    break;
                }

                var productionPage = productionServices.GetService<ProductionPage>()
                                    ?? ActivatorUtilities.CreateInstance<ProductionPage>(productionServices);

                await Navigation.PushAsync(productionPage);
                break;
            case "CurrentStock":
                var currentStockServices = Application.Current?.Handler?.MauiContext?.Services;
                if (currentStockServices == null)
                {
                    await DisplayAlert("Error", "Unable to open Current Stock", "OK");
                    break;
                }

                var currentStockPage = currentStockServices.GetService<CurrentStockPage>()
                                      ?? ActivatorUtilities.CreateInstance<CurrentStockPage>(currentStockServices);

                await Navigation.PushAsync(currentStockPage);
                break;
            case "Sales":
                // Built with its parameterless constructor, without the service container.
                await Navigation.PushAsync(new Pages.Sales.SalesHomePage());
                break;
            case "Reports":
                var reportsServices = Application.Current?.Handler?.MauiContext?.Services;
                if (reportsServices == null)
                {
                    await DisplayAlert("Error", "Unable to open Reports", "OK");
                    break;
                }

                var reportsPage = reportsServices.GetService<ProductionReportPage>()
                                    ?? ActivatorUtilities.CreateInstance<ProductionReportPage>(reportsServices);

                await Navigation.PushAsync(reportsPage);
                break;
            case "Photos":
                var photographServices = Application.Current?.Handler?.MauiContext?.Services;
                if (photographServices == null)
                {
                    await DisplayAlert("Error", "Unable to open Photos", "OK");
                    break;
                }

                var photographPage = photographServices.GetService<Pages.Photos.PhotographPage>()
                                     ?? ActivatorUtilities.CreateInstance<Pages.Photos.PhotographPage>(photographServices);

                await Navigation.PushAsync(photographPage);
                break;
            default:
                // Other tiles not implemented yet
                await DisplayAlert("Info", "Coming soon", "OK");
                break;
        }
    }

    private void OnLogoutClicked(object? sender, EventArgs e)
    {
        // Cleared before the service lookup so the flag is reset even when the method returns
        // early below.
        AppSession.IsOnlineLogin = false;

        var services = Application.Current?.Handler?.MauiContext?.Services;
        if (services == null)
            return;

        var loginPage = services.GetService<LoginPage>()
                        ?? ActivatorUtilities.CreateInstance<LoginPage>(services);

        // Replacing MainPage instead of pushing discards the whole navigation stack, HomePage
        // included, so Back cannot return to it.
        if (Application.Current != null)
            Application.Current.MainPage = loginPage;
    }
}
