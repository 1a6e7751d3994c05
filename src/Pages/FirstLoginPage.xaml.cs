/*
 * Shows a first-login checklist of five setup sections. Each time the page appears it reads the
 * profile completion status from AuthService and runs a best-effort hatchery profile sync. It then
 * marks each section Done or Pending and shows a fill button for each pending one. Each fill
 * button checks for internet access before pushing its section's page, reusing the services
 * resolved in the constructor. When all five sections are complete, a set-MPIN button is offered
 * based on a local user record. The login response passed in is both the binding context and the
 * argument forwarded to the MPIN page.
 */
using System;
using System.Threading.Tasks;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Pages.Profile;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using Microsoft.Extensions.DependencyInjection;

namespace VELVELIA.Mobile.Pages;

public partial class FirstloginPage : ContentPage
{
    private readonly AuthService _authService;
    private readonly LocalDbContext _db;
    /// <summary>
    /// Kept so it can be forwarded unchanged to SetMPINPage when the MPIN button is tapped.
    /// </summary>
    private readonly LoginResponse _loginResponse;

    public FirstloginPage(LoginResponse loginResponse)
    {
        InitializeComponent();
        _loginResponse = loginResponse;
        BindingContext = _loginResponse;

        // Both services come from the app's MAUI service container, so building this page before
        // the handler exists, or without either registration, throws InvalidOperationException.
        _authService = Application.Current?.Handler?.MauiContext?.Services.GetService<AuthService>()
                       ?? throw new InvalidOperationException("AuthService not available");

        _db = Application.Current?.Handler?.MauiContext?.Services.GetService<LocalDbContext>()
              ?? throw new InvalidOperationException("LocalDbContext not available");
    }

    /// <summary>
    /// async void so the override can await; a failure below is shown in an alert rather than
    /// crashing the page, and the labels stay blank and the buttons hidden.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // A null status leaves every label empty and every button at its XAML default of
            // hidden, so nothing can be opened from this page until it appears again.
            var status = await _authService.GetProfileStatusDtoAsync();
            if (status == null)
            {
                await DisplayAlert("Error", "Could not load profile status. Please check your connection and try again.", "OK");
                return;
            }

            // The sync runs after the status is read and the status is not fetched again, so the
            // labels reflect the state read before syncing.
            await SyncProfileAsync();

            SetStatus(InfrastructureStatusLabel, status.IsInfrastructureCompleted);
            SetStatus(EnergyStatusLabel, status.IsEnergySourceCompleted);
            SetStatus(WaterStatusLabel, status.IsWaterSourceCompleted);
            SetStatus(SpeciesStatusLabel, status.IsSpeciesMappingCompleted);
            SetStatus(CoordinatesStatusLabel, status.IsCoordinatesFilled);

            InfrastructureFillButton.IsVisible = !status.IsInfrastructureCompleted;
            EnergyFillButton.IsVisible = !status.IsEnergySourceCompleted;
            WaterFillButton.IsVisible = !status.IsWaterSourceCompleted;
            SpeciesFillButton.IsVisible = !status.IsSpeciesMappingCompleted;
            CoordinatesFillButton.IsVisible = !status.IsCoordinatesFilled;

            // The MPIN button is offered only when all five flags are true; for example, four true
            // and coordinates false hides it through the else branch.
            if (status.IsInfrastructureCompleted
                && status.IsEnergySourceCompleted
                && status.IsWaterSourceCompleted
                && status.IsSpeciesMappingCompleted
                && status.IsCoordinatesFilled)
            {
                // Only the local row with Uid 1 is checked, and a missing row or a created PIN
                // keeps the button hidden.
                var user = await _db.Database.Table<Udetail>().FirstOrDefaultAsync(x => x.Uid == 1);
                SetMPINButton.IsVisible = user != null && !user.Pincreated;
            }
            else
            {
                SetMPINButton.IsVisible = false;
            }
        }
        catch (Exception ex)
        {
            // Failures from the status call, the database query or the alerts above all end here,
            // leaving any labels set so far as they are.
            await DisplayAlert("Error", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Errors from the sync are swallowed and a missing InitialSyncService skips it silently, so
    /// syncing can never stop the checklist from showing.
    /// </summary>
    private async Task SyncProfileAsync()
    {
        try
        {
            var initialSyncService = Application.Current?.Handler?.MauiContext?.Services.GetService<VELVELIA.Mobile.Services.InitialSyncService>();
            if (initialSyncService != null)
            {
                await initialSyncService.SyncHatcheryProfileAsync();
            }
        }
        catch { }
    }

    private async void OnSetMPINClicked(object sender, EventArgs e)
    {
        // ActivatorUtilities fills SetMPINPage's constructor from the container and supplies
        // _loginResponse as an extra argument that the container does not provide.
        var page = ActivatorUtilities.CreateInstance<SetMPINPage>(Application.Current.Handler.MauiContext.Services, _loginResponse);
        await Navigation.PushAsync(page);
    }

    /// <summary>
    /// Marks one section by text and colour: green "Done" or red "Pending", always bold.
    /// </summary>
    private static void SetStatus(Label label, bool isDone)
    {
        label.Text = isDone ? "Done" : "Pending";
        label.TextColor = isDone ? Colors.Green : Colors.Red;
        label.FontAttributes = FontAttributes.Bold;
    }

    private async Task<bool> EnsureOnlineAsync()
    {
        // Only full internet access counts as online; any other NetworkAccess value shows the
        // offline alert and returns false.
        if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
        {
            return true;
        }

        await DisplayAlert("Offline", "This feature will work online", "OK");
        return false;
    }

    private async void OnInfrastructureFillClicked(object sender, EventArgs e)
    {
        if (!await EnsureOnlineAsync())
        {
            return;
        }

        // The infrastructure and coordinates pages also receive the local database, while the
        // other three get only AuthService.
        await Navigation.PushAsync(new InfrastructurePage(_authService, _db));
    }

    private async void OnEnergyFillClicked(object sender, EventArgs e)
    {
        if (!await EnsureOnlineAsync())
        {
            return;
        }

        await Navigation.PushAsync(new EnergyPage(_authService));
    }

    private async void OnWaterFillClicked(object sender, EventArgs e)
    {
        if (!await EnsureOnlineAsync())
        {
            return;
        }

        await Navigation.PushAsync(new WaterPage(_authService));
    }

    private async void OnSpeciesFillClicked(object sender, EventArgs e)
    {
        if (!await EnsureOnlineAsync())
        {
            return;
        }

        await Navigation.PushAsync(new SpeciesMappingPage(_authService));
    }

    private async void OnCoordinatesFillClicked(object sender, EventArgs e)
    {
        if (!await EnsureOnlineAsync())
        {
            return;
        }

        await Navigation.PushAsync(new CoordinatesPage(_authService, _db));
    }
}
