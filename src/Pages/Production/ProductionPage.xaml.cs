/*
 * Opens a production-stage management screen when one of the stage image buttons is tapped.
 * OnStageClicked reads the stage key from the button's CommandParameter and resolves the database,
 * auth and push-sync services from the app's service provider. It maps the key to a stage tuple
 * through GetStageInfo and pushes a new ProductionManagementPage built from them. Any missing
 * piece shows an alert and stops.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Services;
using Microsoft.Maui.Controls;

namespace VELVELIA.Mobile.Pages.Production;

public partial class ProductionPage : ContentPage
{
    public ProductionPage()
    {
        InitializeComponent();
    }

    private async void OnStageClicked(object sender, EventArgs e)
    {
        // Taps from anything other than an ImageButton with a string CommandParameter are ignored
        // silently, with no alert.
        if (sender is not ImageButton imageButton || imageButton.CommandParameter is not string stageKey)
            return;

        // Services are resolved at tap time from the running app's MAUI context, because the page
        // is built with a parameterless constructor; a null anywhere in the chain yields null.
        var services = Application.Current?.Handler?.MauiContext?.Services;
        if (services == null)
        {
            await DisplayAlert("Error", "Unable to open production stage.", "OK");
            return;
        }

        // GetService returns null for an unregistered type rather than throwing, so the check
        // below catches missing registrations.
        var db = services.GetService<LocalDbContext>();
        var authService = services.GetService<AuthService>();
        var pushSyncService = services.GetService<PushSyncService>();
        if (db == null || authService == null || pushSyncService == null)
        {
            await DisplayAlert("Error", "Production services not available.", "OK");
            return;
        }

        var stageInfo = GetStageInfo(stageKey);
        if (stageInfo == null)
        {
            await DisplayAlert("Error", "Unknown production stage.", "OK");
            return;
        }

        // The arguments pass StageOrder before StageId, the reverse of the tuple's field order.
        var page = new ProductionManagementPage(
            db,
            authService,
            pushSyncService,
            stageInfo.Value.StageOrder,
            stageInfo.Value.StageId,
            stageInfo.Value.Title,
            stageInfo.Value.ImageFile);

        await Navigation.PushAsync(page);
    }

    /// <summary>
    /// Keys must match the CommandParameter values in the XAML. StageId is always StageOrder plus
    /// one, e.g. ReceivedEggs is id 2, order 1. Any other key returns null.
    /// </summary>
    private static (int StageId, int StageOrder, string Title, string ImageFile)? GetStageInfo(string key)
    {
        return key switch
        {
            "ReceivedEggs" => (2, 1, "Received Eggs", "eggs.png"),
            "FertilizedEggs" => (3, 2, "Fertilized Eggs", "fertilized_egg.png"),
            "SpawnProduction" => (4, 3, "Spawn Production", "spawn.png"),
            "FryProduction" => (5, 4, "Fry Production", "fry.png"),
            "AdvanceFryProduction" => (6, 5, "Advance Fry Production", "advance_fry.png"),
            "FingerlingProduction" => (7, 6, "Fingerling Production", "fingerling.png"),
            _ => null
        };
    }
}
