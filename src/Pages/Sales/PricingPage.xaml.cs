using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using VELVELIA.Mobile.ViewModels;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;

namespace VELVELIA.Mobile.Pages.Sales;

public partial class PricingPage : ContentPage
{
    private static readonly string[] RequiredStages =
    {
        "Broodstock",
        "Fry Production",
        "Advance Fry Production",
        "Fingerling Production"
    };

    private readonly ObservableCollection<PricingListItem> _prices = new();
    // Saved rows deleted from the grid; Save sends them inactive, since the batch only upserts.
    private readonly List<PricingListItem> _deletedPrices = new();
    private AuthService? _authService;
    private LocalDbContext? _db;
    private bool _isLoaded;
    private bool _hasUnsavedChanges;

    // Species IDs mapped to hatchery from details
    private List<int> _mappedSpeciesIds = new();

    // speciesId → speciesName, loaded from species master for display
    private Dictionary<int, string> _speciesNameById = new();

    public PricingPage()
    {
        InitializeComponent();
        PricesCollectionView.ItemsSource = _prices;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The page loads only once, so returning from the dialog or another page keeps unsaved
        // local edits instead of reloading from the server.
        if (_isLoaded)
            return;

        _authService = Application.Current?.Handler?.MauiContext?.Services.GetService<AuthService>();
        _db = Application.Current?.Handler?.MauiContext?.Services.GetService<LocalDbContext>();

        if (_authService == null)
        {
            await DisplayAlert("Error", "Unable to load Pricing (service not available)", "OK");
            return;
        }

        await LoadAsync();
        // If the service was missing, this flag stays false, so the next appearance tries again.
        _isLoaded = true;
    }

    // ================= LOAD =================

    private async Task LoadAsync()
    {
        InfoLabel.Text = "Loading...";
        AddPricingButton.IsEnabled = false;
        SaveButton.IsEnabled = false;

        // — Hatchery detail + species master load —
        var details = await _authService!.GetHatcheryFullDetailsAsync();
        // Distinct stops a species mapped twice from being checked twice or offered twice in the
        // add dropdown.
        _mappedSpeciesIds = details?.SpeciesIds?.Distinct().ToList() ?? new List<int>();

        var allSpecies = await _authService!.GetSpeciesMastersAsync();
        // Grouping by id keeps the first name for each id, so a repeated id in the master list
        // cannot make ToDictionary throw.
        _speciesNameById = allSpecies?
            .GroupBy(s => s.SpeciesId)
            .ToDictionary(g => g.Key, g => g.First().SpeciesName) ?? new();

        // — Pricing load —
        var prices = await _authService.GetHatcheryPricesAsync();

        _prices.Clear();
        _deletedPrices.Clear();
        if (prices != null)
        {
            foreach (var p in prices.Where(x => x.IsActive != false).OrderBy(x => x.SpeciesId).ThenBy(x => x.Stage))
            {
                // A missing species id becomes 0, which displays as "Unknown" and is never sent
                // back on Save.
                int spId = p.SpeciesId ?? 0;
                string? speciesName = p.SpeciesName;
                if (string.IsNullOrWhiteSpace(speciesName) && spId != 0 &&
                    _speciesNameById.TryGetValue(spId, out var name))
                    speciesName = name;

                _prices.Add(new PricingListItem
                {
                    PriceId = p.PriceId,
                    SpeciesId = spId,
                    SpeciesName = speciesName ?? (spId == 0 ? "Unknown" : $"Species #{spId}"),
                    Stage = p.Stage ?? string.Empty,
                    RatePerUnitCount = p.RatePerUnitCount ?? 0,
                    UnitCount = p.UnitCount ?? 1
                });
            }
        }

        _hasUnsavedChanges = false;
        UpdateButtonsAndInfo();
    }

    // ================= UI STATE =================

    private void UpdateButtonsAndInfo()
    {
        bool allComplete = IsPricingComplete();

        // The messages are checked in priority order. A hatchery with no mapped species always
        // shows the mapping message, because IsPricingComplete returns false for it.
        if (_mappedSpeciesIds.Count == 0)
        {
            InfoLabel.Text = "No species mapping found. Please map species first.";
        }
        else if (_prices.Count == 0)
        {
            InfoLabel.Text = "No pricing found. Please add pricing.";
        }
        else if (!allComplete)
        {
            InfoLabel.Text = "Pricing is incomplete. Add missing prices for all species.";
        }
        else
        {
            InfoLabel.Text = "Pricing is complete.";
        }

        // Add stays enabled while pricing is incomplete, even when every stage already has a row,
        // in which case the handler shows "already priced".
        AddPricingButton.IsEnabled = _mappedSpeciesIds.Count > 0 && !allComplete;
        // Save needs at least one local change since the last load; every add, edit or delete sets
        // this flag.
        SaveButton.IsEnabled = _mappedSpeciesIds.Count > 0 && _hasUnsavedChanges;
    }

    private bool IsPricingComplete()
    {
        // With no mapped species, pricing is reported incomplete rather than trivially complete.
        if (_mappedSpeciesIds.Count == 0)
            return false;

        foreach (var speciesId in _mappedSpeciesIds)
        {
            foreach (var stage in RequiredStages)
            {
                // A stage counts as priced only with a rate above zero, so a row with rate 0 still
                // leaves pricing incomplete even though the add dropdown treats that stage as
                // taken.
                bool exists = _prices.Any(p =>
                    p.SpeciesId == speciesId &&
                    string.Equals(p.Stage, stage, StringComparison.OrdinalIgnoreCase) &&
                    p.RatePerUnitCount > 0);

                if (!exists)
                    return false;
            }
        }

        return true;
    }

    // ================= EDIT =================

    private async void OnAddPricingClicked(object sender, EventArgs e)
    {
        await AddOrEditPriceAsync(null);
    }

    private async void OnEditButtonClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is PricingListItem item)
            await AddOrEditPriceAsync(item);
    }

    /// <summary>
    /// Presents the pricing dialog for ADD (existing == null) or EDIT (existing != null).
    ///
    /// ADD flow:
    ///   • User picks a SPECIES from the dropdown (only unpriced species shown)
    ///   • Then picks a STAGE from the dropdown (only stages not yet priced for that species)
    ///   • Enters hatching unit count + rate
    ///   • Draft is added / updated in the grid locally — NOT saved to backend yet
    ///
    /// EDIT flow:
    ///   • Stage is LOCKED (shown as read-only text)
    ///   • Change Unit Count + Rate → updates local grid
    ///   • Tap Delete → removes from local grid (confirms first)
    ///   • All edits are batched and sent together when Save is tapped
    /// </summary>
    private async Task AddOrEditPriceAsync(PricingListItem? existing)
    {
        if (_authService == null) return;

        if (_mappedSpeciesIds.Count == 0)
        {
            await DisplayAlert("Info", "Please map species first.", "OK");
            return;
        }

        PricingDialogResult? result;

        if (existing == null)
        {
            // ── ADD MODE ──────────────────────────────────────────
            // Build the set of unpriced species only for the species dropdown
            var unpricedSpeciesOptions = new List<(int SpeciesId, string SpeciesName)>();
            // Also build a map: speciesId → unpriced stages for that species
            var unpricedStagesMap = new Dictionary<int, List<string>>();

            foreach (var speciesId in _mappedSpeciesIds)
            {
                string name = _speciesNameById.TryGetValue(speciesId, out var n) ? n : $"Species #{speciesId}";

                // Any row for the species hides its stage from the add dropdown, whatever its
                // rate; a zero-rate stage is reached through Edit instead.
                var pricedStages = _prices
                    .Where(p => p.SpeciesId == speciesId)
                    .Select(p => p.Stage)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                var unpricedStages = RequiredStages
                    .Where(stage => !pricedStages.Contains(stage))
                    .ToList();

                // Only show species that still have unpriced stages
                if (unpricedStages.Count > 0)
                {
                    unpricedSpeciesOptions.Add((speciesId, name));
                    unpricedStagesMap[speciesId] = unpricedStages;
                }
            }

            if (unpricedSpeciesOptions.Count == 0)
            {
                await DisplayAlert("Info", "All stages for all species are already priced.", "OK");
                return;
            }

            // The popup's result is cast to PricingDialogResult; any other or null result is
            // treated the same as Cancel below.
            result = await this.ShowPopupAsync(
                new PricingDialog(unpricedSpeciesOptions, unpricedStagesMap))
                as PricingDialogResult;
        }
        else
        {
            // ── EDIT MODE — stage locked ──────────────────────────
            result = await this.ShowPopupAsync(
                new PricingDialog(existing.SpeciesId, existing.SpeciesName,
                    existing.Stage, existing.UnitCount, existing.RatePerUnitCount))
                as PricingDialogResult;
        }

        if (result == null || result.Action == PricingDialogAction.Cancel)
            return;

        // ── DELETE ────────────────────────────────────────────────
        if (result.Action == PricingDialogAction.Delete)
        {
            var confirm = await DisplayAlert(
                "Confirm Delete",
                $"Delete pricing for {result.SpeciesName} – {result.Stage}?",
                "Delete", "Cancel");

            if (!confirm) return;

            // Rows are matched by species and stage, not by PriceId, since unsaved drafts carry
            // PriceId 0. With a case-insensitive match, the first such row is the one removed.
            var toRemovePrice = _prices.FirstOrDefault(p =>
                p.SpeciesId == result.SpeciesId &&
                string.Equals(p.Stage, result.Stage, StringComparison.OrdinalIgnoreCase));

            if (toRemovePrice != null)
                _prices.Remove(toRemovePrice);
            if (toRemovePrice?.PriceId > 0)
                _deletedPrices.Add(toRemovePrice);

            _hasUnsavedChanges = true;
            UpdateButtonsAndInfo();
            return;
        }

        // ── ADD or EDIT — update local grid only (no API call yet) ──
        var existingItem = _prices.FirstOrDefault(p =>
            p.SpeciesId == result.SpeciesId &&
            string.Equals(p.Stage, result.Stage, StringComparison.OrdinalIgnoreCase));

        if (existingItem == null)
        {
            // New draft row
            existingItem = new PricingListItem();
            _prices.Add(existingItem);
        }

        existingItem.SpeciesId         = result.SpeciesId;
        existingItem.SpeciesName       = result.SpeciesName;
        existingItem.Stage             = result.Stage;
        existingItem.RatePerUnitCount  = result.Rate;
        existingItem.UnitCount         = result.UnitCount;
        // Preserve PriceId for existing rows so backend knows it's an update, not insert
        if (existing != null)
            existingItem.PriceId = existing.PriceId;

        _hasUnsavedChanges = true;
        UpdateButtonsAndInfo();
    }

    // ================= SAVE =================

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (_authService == null) return;

        if (_prices.Count == 0 && _deletedPrices.Count == 0)
        {
            await DisplayAlert("Info", "No pricing to save.", "OK");
            return;
        }

        // POST all current rows (new + edited) in a single batch request, with the deleted ones
        // whose species and stage were not added again marked inactive
        var toSave = _prices
            .Concat(_deletedPrices.Where(d => !_prices.Any(p => p.SpeciesId == d.SpeciesId &&
                string.Equals(p.Stage, d.Stage, StringComparison.OrdinalIgnoreCase))))
            .Where(p => p.SpeciesId > 0 && !string.IsNullOrWhiteSpace(p.Stage) && p.RatePerUnitCount > 0)
            .Select(p => new HatcheryPriceUpsertMobileDto
            {
                PriceId = p.PriceId,
                SpeciesId = p.SpeciesId,
                Stage = p.Stage,
                RatePerUnitCount = p.RatePerUnitCount,
                UnitCount = p.UnitCount > 0 ? p.UnitCount : 1,
                EffectiveFrom = DateTime.UtcNow,
                IsActive = !_deletedPrices.Contains(p)
            })
            .ToList();

        bool success = await _authService.SaveHatcheryPricesAsync(toSave);

        if (!success)
        {
            await DisplayAlert("Error", "Unable to save pricing.", "OK");
            return;
        }

        // The cache is refreshed from the server after a successful save, before the grid is
        // reloaded.
        await RefreshLocalPriceCacheAsync();
        await DisplayAlert("Success", "Pricing saved successfully.", "OK");
        await LoadAsync();
    }

    private async Task RefreshLocalPriceCacheAsync()
    {
        if (_db == null) return;

        var prices = await _authService!.GetHatcheryPricesAsync();
        if (prices == null) return;

        await _db.EnsureInitializedAsync();
        // The cache is wiped only after the server list has been fetched; a null fetch returns
        // early and leaves the previous cache in place rather than an empty table.
        await _db.Database.DeleteAllAsync<HatcheryPriceLocal>();

        foreach (var price in prices)
        {
            await _db.Database.InsertAsync(new HatcheryPriceLocal
            {
                PriceId = price.PriceId,
                SpeciesId = price.SpeciesId ?? 0,
                Stage = price.Stage ?? string.Empty,
                RatePerUnitCount = price.RatePerUnitCount ?? 0,
                UnitCount = price.UnitCount ?? 1,
                IsActive = price.IsActive ?? true ? 1 : 0
            });
        }
    }

    // ================= VIEWMODEL =================

    /// <summary>
    /// Represents one row in the Pricing grid — one species × one stage.
    /// </summary>
    private sealed partial class PricingListItem : ObservableObject
    {
        [ObservableProperty]
        private int priceId;

        [ObservableProperty]
        private int speciesId;

        [ObservableProperty]
        private string speciesName = string.Empty;

        [ObservableProperty]
        private string stage = string.Empty;

        [ObservableProperty]
        private decimal ratePerUnitCount;

        // How many units the rate applies to (e.g. 100 = per 100 fry)
        [ObservableProperty]
        private int unitCount = 1;

        // Shown in the price row: "Rs 100 / 50"
        public string RateDisplay => $"Rs {RatePerUnitCount:0.##} / {UnitCount}";

        /// <summary>
        /// RateDisplay is computed, so its change is raised whenever either of its inputs changes;
        /// otherwise the row would keep showing the old text after an edit.
        /// </summary>
        partial void OnRatePerUnitCountChanged(decimal value) =>
            OnPropertyChanged(nameof(RateDisplay));

        partial void OnUnitCountChanged(int value) =>
            OnPropertyChanged(nameof(RateDisplay));
    }
}
