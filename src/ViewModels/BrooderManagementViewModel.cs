/*
 * Backs a screen that tracks broodstock per species, stored as add and remove transactions in the
 * local database. The constructor loads the species list and then every non-deleted transaction
 * into an in-memory cache. UpdateStatsForCurrentSpecies derives net male and female counts,
 * average weights and the ten newest records from that cache for the selected species. One dialog
 * handles adding, removing and editing transactions, and saving writes the row locally with
 * IsSynced set to 0. After an online login the save pushes pending changes, and when nothing fails
 * it reloads the cache. IsBusy acts as a shared re-entry guard for loading and saving.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.ViewModels.Profile;
using Microsoft.Maui.Controls;

namespace VELVELIA.Mobile.ViewModels;

public partial class BrooderManagementViewModel : BaseProfileViewModel
{
    /// <summary>
    /// All reads and writes go through _db, and each entry point awaits EnsureInitializedAsync
    /// before touching tables.
    /// </summary>
    private readonly LocalDbContext _db;
    private readonly AuthService _authService;
    private readonly PushSyncService _pushSyncService;

    /// <summary>
    /// Net totals, computed as adds minus removes, so they go negative if removals outweigh
    /// additions.
    /// </summary>
    [ObservableProperty] private int maleCount;
    [ObservableProperty] private int femaleCount;
    /// <summary>
    /// Averages are kept as display strings: "0" when no weights exist, otherwise one decimal such
    /// as "1.4".
    /// </summary>
    [ObservableProperty] private string avgMaleWeight = "0";
    [ObservableProperty] private string avgFemaleWeight = "0";

    /// <summary>
    /// Holds at most ten records of the selected species, newest first, rebuilt on every stats
    /// update.
    /// </summary>
    public ObservableCollection<HatcheryBroodstockTransaction> RecentRecords { get; } = [];

    public BrooderManagementViewModel(LocalDbContext db, AuthService authService, PushSyncService pushSyncService)
    {
        _db = db;
        _authService = authService;
        _pushSyncService = pushSyncService;
        // The task is not awaited, so the view model can be used before species and transactions
        // have loaded.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Species load first, so the SelectedSpecies change fires against an empty cache and shows
        // zeros. LoadSpeciesAsync clears IsBusy in its finally, so LoadAsync's busy check passes.
        await LoadSpeciesAsync();
        await LoadAsync();
    }
    [ObservableProperty] private bool isDialogVisible;
    [ObservableProperty] private string dialogTitle = string.Empty;
    /// <summary>
    /// 1 means add and 2 means remove, matching the AddRemove values the stats code sums.
    /// </summary>
    [ObservableProperty] private int currentAddRemove;
    /// <summary>
    /// The dialog fields stay raw text and are parsed only on save. Unparseable counts become 0 and
    /// unparseable weights become null.
    /// </summary>
    [ObservableProperty] private string dialogMaleCountText = string.Empty;
    [ObservableProperty] private string dialogFemaleCountText = string.Empty;
    [ObservableProperty] private string dialogAvgMaleWeightText = string.Empty;
    [ObservableProperty] private string dialogAvgFemaleWeightText = string.Empty;

    /// <summary>
    /// Null means the dialog creates a new record. Otherwise the dialog edits this instance in
    /// place, which, when it comes from RecentRecords, is the same object held in _allTransactions.
    /// </summary>
    [ObservableProperty] private HatcheryBroodstockTransaction? editingTransaction;

    /// <summary>
    /// Cache of non-deleted transactions for every species. Filtering by species happens in memory.
    /// </summary>
    private List<HatcheryBroodstockTransaction> _allTransactions = [];

    public ObservableCollection<RemarksMaster> RemarksList { get; } = [];
    [ObservableProperty] private RemarksMaster? selectedRemark;

    public ObservableCollection<MonthYearOption> MonthYearOptions { get; } = [];
    [ObservableProperty] private MonthYearOption? selectedMonthYear;

    public ObservableCollection<SelectableSpeciesItem> SpeciesOptions { get; } = [];
    [ObservableProperty] private SelectableSpeciesItem? selectedSpecies;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Returns at once while any load or save holds IsBusy. TrySyncToServerAsync has to clear
        // the flag before it calls this method.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            await _db.EnsureInitializedAsync();

            // Loads every species, so changing species needs no query, only
            // UpdateStatsForCurrentSpecies.
            _allTransactions = await _db.Database.Table<HatcheryBroodstockTransaction>()
                .Where(t => t.IsDeleted == 0).ToListAsync();

            UpdateStatsForCurrentSpecies();
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task OpenDialogAsync(string addRemoveText)
    {
        if (SelectedSpecies is null) { await ShowAlert("Validation", "Please select a species first."); return; }

        // A missing or non-numeric parameter falls back to add. Passing "2" opens the remove
        // dialog.
        var addRemove = int.TryParse(addRemoveText, out var ar) ? ar : 1;

        await _db.EnsureInitializedAsync();

        EditingTransaction = null;
        CurrentAddRemove = addRemove;
        DialogTitle = addRemove == 1 ? "Add Brooders" : "Remove Brooders";
        DialogMaleCountText = string.Empty;
        DialogFemaleCountText = string.Empty;
        DialogAvgMaleWeightText = string.Empty;
        DialogAvgFemaleWeightText = string.Empty;
        SelectedRemark = null;

        // New records may only target the current or previous month. AddMonths handles the year
        // boundary, so in January the second option is December of the prior year.
        var now = DateTime.Now;
        var prev = now.AddMonths(-1);

        MonthYearOptions.Clear();
        MonthYearOptions.Add(new MonthYearOption { Month = now.Month, Year = now.Year, Display = now.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });
        MonthYearOptions.Add(new MonthYearOption { Month = prev.Month, Year = prev.Year, Display = prev.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });
        SelectedMonthYear = MonthYearOptions[0];

        // Only active remarks for the same direction are offered, so add and remove dialogs show
        // different reasons.
        var remarks = await _db.Database.Table<RemarksMaster>()
            .Where(r => r.IsActive == 1 && r.AddRemove == addRemove).ToListAsync();

        RemarksList.Clear();
        foreach (var r in remarks)
            RemarksList.Add(r);

        IsDialogVisible = true;
    }

    [RelayCommand]
    private void CancelDialog()
    {
        EditingTransaction = null;
        IsDialogVisible = false;
    }

    [RelayCommand]
    private async Task EditTransactionAsync(HatcheryBroodstockTransaction transaction)
    {
        if (transaction is null) return;

        // Only allow editing the most recent Add or Remove record of the record's species
        var lastAdd = _allTransactions
            .Where(t => t.SpeciesId == transaction.SpeciesId && t.AddRemove == 1)
            .OrderByDescending(t => t.CreatedOn)
            .FirstOrDefault();

        var lastRemove = _allTransactions
            .Where(t => t.SpeciesId == transaction.SpeciesId && t.AddRemove == 2)
            .OrderByDescending(t => t.CreatedOn)
            .FirstOrDefault();

        // CreatedOn is an ISO "o" string written from UtcNow, so ordering the strings descending
        // puts the newest first. A species with no removals gives a null lastRemove, and the
        // comparison then relies on lastAdd alone.
        if (transaction.Id != lastAdd?.Id && transaction.Id != lastRemove?.Id)
        {
            await ShowAlert("Not Editable", "Only the most recent Add or Remove record can be edited.");
            return;
        }

        // From here on the dialog is filled from the record, and CurrentAddRemove takes the
        // record's direction, which saving never changes.
        await _db.EnsureInitializedAsync();

        EditingTransaction = transaction;
        CurrentAddRemove = transaction.AddRemove;
        DialogTitle = "Edit Brooders";
        DialogMaleCountText = transaction.MaleCount.ToString();
        DialogFemaleCountText = transaction.FemaleCount.ToString();
        DialogAvgMaleWeightText = transaction.AvgMaleWeightKg?.ToString() ?? string.Empty;
        DialogAvgFemaleWeightText = transaction.AvgFemaleWeightKg?.ToString() ?? string.Empty;

        var prodMonth = transaction.ProductionMonth;
        var prodYear = transaction.ProductionYear;

        var now = DateTime.Now;
        var prev = now.AddMonths(-1);

        MonthYearOptions.Clear();

        // The record's own production month is always the first option, even when it is older than
        // the previous month, so it stays selectable.
        var editDate = new DateTime(prodYear, prodMonth, 1);
        MonthYearOptions.Add(new MonthYearOption { Month = prodMonth, Year = prodYear, Display = editDate.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });

        if (now.Month != prodMonth || now.Year != prodYear)
        {
            MonthYearOptions.Add(new MonthYearOption { Month = now.Month, Year = now.Year, Display = now.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });
        }

        // For a record from March edited in May, the options come out as March, May, April.
        if ((prev.Month != prodMonth || prev.Year != prodYear) &&
            (prev.Month != now.Month || prev.Year != now.Year))
        {
            MonthYearOptions.Add(new MonthYearOption { Month = prev.Month, Year = prev.Year, Display = prev.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });
        }

        // This always finds the first option, which was built from the same month and year.
        SelectedMonthYear = MonthYearOptions.FirstOrDefault(m => m.Month == prodMonth && m.Year == prodYear);

        var remarks = await _db.Database.Table<RemarksMaster>()
            .Where(r => r.IsActive == 1 && r.AddRemove == transaction.AddRemove).ToListAsync();

        RemarksList.Clear();
        foreach (var r in remarks)
            RemarksList.Add(r);

        // Matching is by name. A remark that is now inactive or renamed leaves nothing selected,
        // and saving then stores a null remark.
        SelectedRemark = RemarksList.FirstOrDefault(r => r.RemarkName == transaction.Remarks);
        IsDialogVisible = true;
    }

    [RelayCommand]
    private async Task SaveTransactionAsync()
    {
        if (IsBusy) return;

        if (SelectedSpecies is null)
        {
            await ShowAlert("Validation", "Please select a species first.");
            return;
        }

        var speciesId = SelectedSpecies.SpeciesId;

        // Only the case where both counts are zero or unparseable is rejected. A single count is
        // enough.
        var males = TryInt(DialogMaleCountText) ?? 0;
        var females = TryInt(DialogFemaleCountText) ?? 0;
        if (males == 0 && females == 0)
        {
            await ShowAlert("Validation", "Enter at least a male or female count.");
            return;
        }

        if (SelectedMonthYear is null)
        {
            await ShowAlert("Validation", "Select a production month.");
            return;
        }

        try
        {
            IsBusy = true;
            await _db.EnsureInitializedAsync();

            // Hatchery id comes from the first Udetail row, or 0 when the table is empty.
            var udetail = await _db.Database.Table<Udetail>().FirstOrDefaultAsync();
            var hatcheryId = udetail?.HatcheryID ?? 0;

            var month = SelectedMonthYear.Month;
            var year = SelectedMonthYear.Year;
            // The financial year starts in April: March of year Y maps to Y-1, and April maps to
            // Y.
            var fYear = month >= 4 ? year : year - 1;

            // A single timestamp feeds both CreatedOn and LastModifiedOn, in round-trip "o"
            // format.
            var utcNow = DateTime.UtcNow;

            if (EditingTransaction is null)
            {
                // The id is a new GUID string, and IsSynced 0 marks the row as pending for the
                // push service.
                var txn = new HatcheryBroodstockTransaction
                {
                    Id = Guid.NewGuid().ToString(),
                    HatcheryId = hatcheryId,
                    SpeciesId = speciesId,
                    AddRemove = CurrentAddRemove,
                    MaleCount = males,
                    FemaleCount = females,
                    AvgMaleWeightKg = TryDouble(DialogAvgMaleWeightText),
                    AvgFemaleWeightKg = TryDouble(DialogAvgFemaleWeightText),
                    Remarks = SelectedRemark?.RemarkName,
                    FYear = fYear,
                    ProductionMonth = month,
                    ProductionYear = year,
                    CreatedOn = utcNow.ToString("o"),
                    LastModifiedOn = utcNow.ToString("o"),
                    IsDeleted = 0,
                    IsSynced = 0
                };
                await _db.Database.InsertAsync(txn);
                // The cache is appended instead of requeried, so the counts refresh straight away.
                _allTransactions.Add(txn);
                UpdateStatsForCurrentSpecies();
                IsDialogVisible = false;

                // Offline sessions skip the push, and the row stays IsSynced 0 for a later sync.
                if (AppSession.IsOnlineLogin)
                    await TrySyncToServerAsync();

                await ShowAlert("Success", CurrentAddRemove == 1 ? "Brooders added successfully." : "Brooders removed successfully.");
            }
            else 
            {
                // The species is taken from the current picker selection, so an edit can move the
                // record to another species.
                EditingTransaction.SpeciesId = speciesId;
                EditingTransaction.MaleCount = males;
                EditingTransaction.FemaleCount = females;
                EditingTransaction.AvgMaleWeightKg = TryDouble(DialogAvgMaleWeightText);
                EditingTransaction.AvgFemaleWeightKg = TryDouble(DialogAvgFemaleWeightText);
                EditingTransaction.Remarks = SelectedRemark?.RemarkName;
                EditingTransaction.FYear = fYear;
                EditingTransaction.ProductionMonth = month;
                EditingTransaction.ProductionYear = year;
                EditingTransaction.LastModifiedOn = utcNow.ToString("o");
                // Resetting IsSynced makes the edited row pending again for the next push.
                EditingTransaction.IsSynced = 0;

                // No cache change is needed because this object is the cached instance.
                await _db.Database.UpdateAsync(EditingTransaction);
                UpdateStatsForCurrentSpecies();
                IsDialogVisible = false;
                EditingTransaction = null;

                if (AppSession.IsOnlineLogin)
                    await TrySyncToServerAsync();

                await ShowAlert("Success", "Record updated successfully.");
            }
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// An empty mapping table leaves SpeciesOptions empty and SelectedSpecies unchanged.
    /// </summary>
    private async Task LoadSpeciesAsync()
    {
        try
        {
            IsBusy = true;
            await _db.EnsureInitializedAsync();
            SpeciesOptions.Clear();

            var speciesRows = await _db.Database.Table<HatcherySpeciesMappingLocal>()
                .ToListAsync();

            if (speciesRows.Count == 0)
                return;

            // Options are sorted by name. Choosing the first one fires OnSelectedSpeciesChanged,
            // which recomputes the stats.
            var ordered = speciesRows.OrderBy(m => m.SpeciesName);

            foreach (var species in ordered)
            {
                SpeciesOptions.Add(new SelectableSpeciesItem
                {
                    SpeciesId = species.SpeciesId,
                    SpeciesName = species.SpeciesName,
                    IsSelected = false
                });
            }

            SelectedSpecies = SpeciesOptions.FirstOrDefault();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void UpdateStatsForCurrentSpecies()
    {
        // With an empty cache, every figure resets and the record list is emptied.
        if (_allTransactions.Count == 0)
        {
            MaleCount = 0;
            FemaleCount = 0;
            AvgMaleWeight = "0";
            AvgFemaleWeight = "0";
            RecentRecords.Clear();
            return;
        }

        var filtered = _allTransactions.AsEnumerable();
        // With no species selected, the figures aggregate every species.
        if (SelectedSpecies is not null)
            filtered = filtered.Where(t => t.SpeciesId == SelectedSpecies.SpeciesId);

        var speciesFiltered = filtered.ToList();

        // Example: adds of 10 and 5 with a removal of 3 give 12 males.
        var adds = speciesFiltered.Where(t => t.AddRemove == 1).Sum(t => t.MaleCount);
        var removes = speciesFiltered.Where(t => t.AddRemove == 2).Sum(t => t.MaleCount);
        MaleCount = adds - removes;

        var addsF = speciesFiltered.Where(t => t.AddRemove == 1).Sum(t => t.FemaleCount);
        var removesF = speciesFiltered.Where(t => t.AddRemove == 2).Sum(t => t.FemaleCount);
        FemaleCount = addsF - removesF;

        // Averages every record with a positive weight, removals included, without weighting by
        // count. Weights of 1.2 and 1.6 give "1.4".
        var maleWeights = speciesFiltered.Where(t => t.AvgMaleWeightKg > 0).Select(t => t.AvgMaleWeightKg!.Value).ToList();
        AvgMaleWeight = maleWeights.Count > 0 ? Math.Round(maleWeights.Average(), 1).ToString("0.0") : "0";

        var femaleWeights = speciesFiltered.Where(t => t.AvgFemaleWeightKg > 0).Select(t => t.AvgFemaleWeightKg!.Value).ToList();
        AvgFemaleWeight = femaleWeights.Count > 0 ? Math.Round(femaleWeights.Average(), 1).ToString("0.0") : "0";

        // Reuses the CreatedOn string ordering, so the list shows the ten newest.
        var recent = speciesFiltered
            .OrderByDescending(t => t.CreatedOn)
            .Take(10)
            .ToList();

        RecentRecords.Clear();
        foreach (var t in recent)
            RecentRecords.Add(t);
    }

    /// <summary>
    /// The generated setter calls this hook, so picking a species refreshes the figures from the
    /// cache.
    /// </summary>
    partial void OnSelectedSpeciesChanged(SelectableSpeciesItem? value)
    {
        UpdateStatsForCurrentSpecies();
    }

    /// <summary>
    /// Both parse with the current culture and return null on failure, so callers choose the
    /// default.
    /// </summary>
    private static int? TryInt(string value) => int.TryParse(value, out var n) ? n : null;
    private static double? TryDouble(string value) => double.TryParse(value, out var n) ? n : null;

    private async Task TrySyncToServerAsync()
    {
        try
        {
            var result = await _pushSyncService.PushAllAsync();
            // Any failed item keeps the local data as it is and only warns the user.
            if (result.Failed > 0)
            {
                await ShowAlert("Sync Warning", "Data saved locally but could not sync to server. It will sync later.");
            }
            else
            {
                // The save still holds IsBusy, which would make LoadAsync return at once.
                IsBusy = false;
                await LoadAsync();
            }
        }
        catch (Exception)
        {
            // Any exception from the push gets the same warning, and the saved row stays pending
            // locally.
            await ShowAlert("Sync Warning", "Data saved locally but could not sync to server. It will sync later.");
        }
    }

    private static async Task ShowAlert(string title, string message)
    {
        // Requires an active MainPage and waits until the user closes the alert.
        await Application.Current!.MainPage!.DisplayAlert(title, message, "OK");
    }
}
