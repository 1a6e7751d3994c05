/*
 * Tracks seed production quantities for one production stage. It loads the stage's non-deleted
 * transactions from the local database into memory, works out the displayed totals and the ten
 * newest records for the selected species, and drives a bottom-sheet dialog for receiving,
 * removing and editing quantities. Construction loads species first and then transactions.
 * Changing the selected species recomputes the figures from the in-memory list without reading the
 * database again. Saving validates the input, asks for confirmation, writes new or changed rows
 * locally, then pushes to the server for online logins and reloads on success; on stages whose
 * order is above one, a Receive is a transfer that also writes a paired removal from the previous
 * stage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;
using VELVELIA.Mobile.Services;
using VELVELIA.Mobile.Utils;
using VELVELIA.Mobile.ViewModels.Profile;

namespace VELVELIA.Mobile.ViewModels;

public partial class ProductionManagementViewModel : BaseProfileViewModel
{
    private readonly LocalDbContext _db;
    private readonly AuthService _authService;
    private readonly PushSyncService _pushSyncService;

    /// <summary>
    /// _stageId filters every transaction query here, and _stageId minus one identifies the
    /// previous stage. _stageOrder only decides whether a Receive is a transfer and whether
    /// previous-stage info is shown; that happens when the order is above one.
    /// </summary>
    private readonly int _stageId;
    private readonly int _stageOrder;

    [ObservableProperty] private string productionStageName;
    [ObservableProperty] private string productionStageImage;
    [ObservableProperty] private SelectableSpeciesItem selectedSpecies;

    public event EventHandler RequestShowBottomSheet;

    /// <summary>
    /// Holds this stage's non-deleted transactions for every species. LoadAsync replaces the list,
    /// and saves append to it or change its records in place; every displayed total is computed
    /// from it rather than from the database.
    /// </summary>
    private List<SeedProductionTransaction> _allTransactions = new();

    /// <summary>
    /// Both hold Add-minus-Remove sums formatted with "0.##", so 12.5 shows as "12.5" and 12 as
    /// "12".
    /// </summary>
    [ObservableProperty] private string totalQuantityText = "0";
    [ObservableProperty] private string upToLastMonthQuantityText = "0";

    public ObservableCollection<SeedProductionTransaction> RecentRecords { get; } = new();
    public ObservableCollection<SelectableSpeciesItem> SpeciesOptions { get; } = new();

    // Dialog fields
    [ObservableProperty] private string dialogTitle = string.Empty;
    /// <summary>
    /// Direction of the dialog: 1 is Add/Receive and 2 is Remove, the same codes stored in each
    /// transaction's AddRemove column.
    /// </summary>
    [ObservableProperty] private int currentAddRemove;
    /// <summary>
    /// Non-null only while an existing record is being edited. SaveTransactionAsync uses it to
    /// choose between insert and update, and it is cleared on cancel and after a successful save.
    /// </summary>
    [ObservableProperty] private SeedProductionTransaction editingTransaction;
    public ObservableCollection<RemarksMaster> RemarksList { get; } = new();
    [ObservableProperty] private bool showPreviousStageInfo;
    [ObservableProperty] private string previousStageName = string.Empty;
    [ObservableProperty] private string previousStageAvailableText = string.Empty;
    [ObservableProperty] private string dialogQuantityText = string.Empty;
    [ObservableProperty] private RemarksMaster selectedRemark;
    public ObservableCollection<MonthYearOption> MonthYearOptions { get; } = new();
    [ObservableProperty] private MonthYearOption selectedMonthYear;

    public ProductionManagementViewModel(
        LocalDbContext db,
        AuthService authService,
        PushSyncService pushSyncService,
        int stageId,
        int stageOrder,
        string stageName,
        string stageImage)
    {
        _db = db;
        _authService = authService;
        _pushSyncService = pushSyncService;
        _stageId = stageId;
        _stageOrder = stageOrder;
        productionStageName = stageName;
        productionStageImage = stageImage;

        // The task is discarded, so the constructor returns before any data arrives. Species load
        // before transactions so the first stats pass already has a species to filter by.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        await LoadSpeciesAsync();
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Returns at once while a species load or save holds IsBusy, so a reload requested during
        // one of them is dropped.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            await _db.EnsureInitializedAsync();

            // Only the stage filter is applied here; species filtering happens later in memory, so
            // switching species needs no reload.
            _allTransactions = await _db.Database.Table<SeedProductionTransaction>()
                .Where(t => t.IsDeleted == 0 && t.StageId == _stageId)
                .ToListAsync();

            UpdateStatsForCurrentSelection();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenDialogAsync(string addRemoveText)
    {
        if (SelectedSpecies is null)
        {
            await ShowAlert("Validation", "Please select a species first.");
            return;
        }

        // Non-numeric text falls back to 1, and any number other than 1 gets the Remove title.
        int addRemove = int.TryParse(addRemoveText, out var v) ? v : 1;
        await _db.EnsureInitializedAsync();

        EditingTransaction = null;
        CurrentAddRemove = addRemove;
        DialogTitle = addRemove == 1 ? "Receive" : "Remove";
        DialogQuantityText = string.Empty;
        SelectedRemark = null;

        // New records may only be dated in the current or the previous month. In January of year
        // Y, the options are January Y and December Y-1, with the current month preselected.
        var now = DateTime.Now;
        var lastMonth = now.AddMonths(-1);
        MonthYearOptions.Clear();
        MonthYearOptions.Add(new MonthYearOption { Month = now.Month, Year = now.Year, Display = now.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });
        MonthYearOptions.Add(new MonthYearOption { Month = lastMonth.Month, Year = lastMonth.Year, Display = lastMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });
        SelectedMonthYear = MonthYearOptions[0];

        // Remarks list filtered by AddRemove
        var remarks = await _db.Database.Table<RemarksMaster>()
            .Where(r => r.IsActive == 1 && (r.AddRemove == null || r.AddRemove == addRemove))
            .ToListAsync();

        // Remarks whose AddRemove is null apply to both directions; the rest match the dialog's
        // direction.
        RemarksList.Clear();
        foreach (var r in remarks)
        {
            // Hide "To Next Phase" in the dropdown for Remove — it's only set automatically by system on transfer
            if (addRemove == 2 && r.RemarkName == "To Next Phase") continue;
            RemarksList.Add(r);
        }

        // Load previous stage info
        await LoadPreviousStageInfoAsync();

        // The view listens for this event to open the sheet once all dialog state above is filled
        // in.
        RequestShowBottomSheet?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    public void CancelDialog()
    {
        // Clearing the edit target means the next save through a freshly opened dialog inserts
        // rather than updates.
        EditingTransaction = null;
        RequestCloseBottomSheet?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task EditTransactionAsync(SeedProductionTransaction transaction)
    {
        // A null argument is ignored without an alert.
        if (transaction is null) return;

        // "To Next Phase" records during Remove should not be edited by the user
        if (string.Equals(transaction.Remarks, "To Next Phase", StringComparison.OrdinalIgnoreCase)) return;

        // Only allow editing the most recent Add and Remove records of the record's species
        var lastAdd = _allTransactions.Where(t => t.SpeciesId == transaction.SpeciesId &&
                t.AddRemove == 1 && !string.Equals(t.Remarks, "To Next Phase", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(t => t.CreatedOn)
            .FirstOrDefault();
        // Both lookups search the whole in-memory stage list for the record's species. CreatedOn
        // holds the round-trip UTC string written by saves, so descending string order puts the
        // newest first.
        var lastRemove = _allTransactions.Where(t => t.SpeciesId == transaction.SpeciesId &&
                t.AddRemove == 2 && !string.Equals(t.Remarks, "To Next Phase", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(t => t.CreatedOn)
            .FirstOrDefault();

        // A record passes if it is the latest of either kind. If Adds were created at times t1 and
        // t2 with t1 earlier, editing the t1 Add is refused. When a kind has no records, its null
        // Id matches nothing.
        if (transaction.Id != lastAdd?.Id && transaction.Id != lastRemove?.Id)
        {
            await ShowAlert("Not Editable", "Only the most recent Add or Remove record can be edited.");
            return;
        }

        await _db.EnsureInitializedAsync();

        EditingTransaction = transaction;
        CurrentAddRemove = transaction.AddRemove;
        DialogTitle = "Edit";
        // Formatted invariantly so the text parses back through the invariant TryParse in
        // SaveTransactionAsync.
        DialogQuantityText = transaction.Quantity.ToString(CultureInfo.InvariantCulture);

        // Build month/year options with the transaction's year at top
        int prodMonth = transaction.ProductionMonth;
        int prodYear = transaction.ProductionYear;

        var now = DateTime.Now;
        var lastMonth = now.AddMonths(-1);

        // The record's own month always comes first and is preselected, so an edit never shifts
        // its month silently. For a January record edited in March, the options are January, March
        // and February; for a record from the current month, they are March and February.
        MonthYearOptions.Clear();

        // Transaction's original month/year first
        var txnDate = new DateTime(prodYear, prodMonth, 1);
        MonthYearOptions.Add(new MonthYearOption { Month = prodMonth, Year = prodYear, Display = txnDate.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });

        // Add current month if different from transaction's
        if (now.Month != prodMonth || now.Year != prodYear)
            MonthYearOptions.Add(new MonthYearOption { Month = now.Month, Year = now.Year, Display = now.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });

        // Add last month if different from both
        if (lastMonth.Month != prodMonth || lastMonth.Year != prodYear)
            if (lastMonth.Month != now.Month || lastMonth.Year != now.Year)
                MonthYearOptions.Add(new MonthYearOption { Month = lastMonth.Month, Year = lastMonth.Year, Display = lastMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture) });

        // This always finds the first entry, since that entry was built from the same month and
        // year.
        SelectedMonthYear = MonthYearOptions.FirstOrDefault(m => m.Month == prodMonth && m.Year == prodYear);

        var remarks = await _db.Database.Table<RemarksMaster>()
            .Where(r => r.IsActive == 1 && (r.AddRemove == null || r.AddRemove == transaction.AddRemove))
            .ToListAsync();

        RemarksList.Clear();
        foreach (var r in remarks)
        {
            // Hide "To Next Phase" in the dropdown for Remove — it's only set automatically by system on transfer
            if (transaction.AddRemove == 2 && r.RemarkName == "To Next Phase") continue;
            RemarksList.Add(r);
        }

        // Matches on the exact remark name. If the record's remark is inactive or filtered out, no
        // remark is preselected, and a simple edit then stores whatever remark is selected, or
        // null.
        SelectedRemark = RemarksList.FirstOrDefault(r => r.RemarkName == transaction.Remarks);

        // Load previous stage info
        await LoadPreviousStageInfoAsync();

        RequestShowBottomSheet?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task SaveTransactionAsync()
    {
        // A second tap while a save is running is ignored.
        if (IsBusy) return;

        if (SelectedSpecies is null)
        {
            await ShowAlert("Validation", "Please select a species first.");
            return;
        }

        // NumberStyles.Any with the invariant culture accepts group separators, so "1,500" parses
        // as 1500. Zero, negatives and unparsable text are rejected.
        if (!double.TryParse(DialogQuantityText, NumberStyles.Any, CultureInfo.InvariantCulture, out double quantity) || quantity <= 0)
        {
            await ShowAlert("Validation", "Enter a valid quantity.");
            return;
        }

        if (SelectedMonthYear is null)
        {
            await ShowAlert("Validation", "Select a production month.");
            return;
        }

        // Calculate available stock for this stage (sum of all Add minus all Remove)
        var allForStage = _allTransactions.Where(t => t.SpeciesId == SelectedSpecies.SpeciesId).ToList();
        // Stock counts every remark for the selected species in this stage, including automatic
        // "To Next Phase" removals. Adds of 100 and 50 and a Remove of 30 give a currentStock of
        // 120.
        double totalAdded = allForStage.Where(t => t.AddRemove == 1).Sum(t => t.Quantity);
        double totalRemoved = allForStage.Where(t => t.AddRemove == 2).Sum(t => t.Quantity);
        double currentStock = totalAdded - totalRemoved;

        string qtyWords;
        try
        {
            // The words come from the rounded integer, so 1234.6 is worded as 1235. Any exception
            // falls back to grouped digits.
            NumberToWords.Convert((int)Math.Round(quantity), out var moneyWords, out var _);
            qtyWords = moneyWords;
        }
        catch
        {
            qtyWords = quantity.ToString("N0", CultureInfo.InvariantCulture);
        }

        // N0 rounds and groups, so 1500 shows as "1,500" in the confirmation text.
        var qtyFormatted = quantity.ToString("N0", CultureInfo.InvariantCulture);
        var stageName = ProductionStageName;
        var remarkName = SelectedRemark?.RemarkName ?? string.Empty;

        if (CurrentAddRemove == 2)
        {
            // Remove flow: validate stock and show appropriate confirm dialog
            double effectiveStock = EditingTransaction?.AddRemove == 2
                ? currentStock + EditingTransaction.Quantity
                : currentStock;

            // When editing a Remove, its own quantity is added back because it is already inside
            // totalRemoved. After an Add of 100 and the edited Remove of 40, stock is 60, but the
            // edit may remove up to 100.
            if (quantity > effectiveStock)
            {
                await ShowAlert("Insufficient Stock",
                    $"Cannot remove {qtyFormatted} Nos.\nCurrent available stock: {effectiveStock:N0} Nos.");
                return;
            }

            // Removing exactly the effective stock, which would leave zero, gets the stronger
            // warning; anything less gets the normal confirmation.
            if (quantity == effectiveStock)
            {
                // All remaining stock removed
                var removeAllMsg =
                    $"You are about to remove ALL remaining stock!\n\n" +
                    $"{qtyFormatted} Nos. ({qtyWords})\n{stageName} as {remarkName} from Production.\n\n" +
                    $"Are you sure?";

                bool confirmAll = await ShowConfirmAsync("⚠️ Warning – Remove All Stock", removeAllMsg);
                if (!confirmAll) return;
            }
            else
            {
                var removeMsg =
                    $"Are you Sure You Want to Remove " +
                    $"{qtyFormatted}, {qtyWords} {stageName} as a {remarkName} from Production?";

                bool confirmRemove = await ShowConfirmAsync("Confirm Remove", removeMsg);
                if (!confirmRemove) return;
            }
        }
        else
        {
            // Add flow
            var addMsg =
                $"Are you Sure You Want to Add " +
                $"{qtyFormatted}, {qtyWords} {stageName} as a {remarkName} to Production?";

            bool confirmAdd = await ShowConfirmAsync("Confirm Add", addMsg);
            if (!confirmAdd) return;
        }

        try
        {
            // IsBusy is set only after confirmation, so cancelling a dialog above returns without
            // touching it.
            IsBusy = true;
            await _db.EnsureInitializedAsync();

            // The first Udetail row supplies the hatchery. With no row, 0 is used, which also
            // scopes the previous-stage availability queries.
            var udetail = await _db.Database.Table<Udetail>().FirstOrDefaultAsync();
            int hatcheryId = udetail?.HatcheryID ?? 0;
            int prodMonth = SelectedMonthYear.Month;
            int prodYear = SelectedMonthYear.Year;
            // One round-trip UTC timestamp is reused for every row this save writes. Transfer
            // pairs depend on sharing it, because FindLinkedPreviousStageTransactionAsync matches
            // them by CreatedOn.
            var now = DateTime.UtcNow.ToString("o");
            bool isAutoFlow = _stageOrder > 1;

            if (EditingTransaction is null)
            {
                SeedProductionTransaction newTxn;

                // On later stages every new Receive becomes a transfer with fixed remarks,
                // whatever remark the user picked. Removes and first-stage Adds are single rows.
                if (isAutoFlow && CurrentAddRemove == 1)
                {
                    newTxn = await SaveNewTransferAsync(hatcheryId, prodMonth, prodYear, quantity, now);
                    // Null means a validation alert was already shown and nothing was written. The
                    // finally block still clears IsBusy, and the sheet stays open.
                    if (newTxn == null) return;
                }
                else
                {
                    newTxn = await SaveNewSimpleAsync(hatcheryId, prodMonth, prodYear, quantity, now);
                }

                // Only the current-stage record is added. The paired previous-stage removal
                // belongs to another stage and never enters this list.
                _allTransactions.Add(newTxn);
                UpdateStatsForCurrentSelection();
            }
            else
            {
                // On a stage with order 2, editing an Add remarked "From Production Stage" takes
                // the transfer path, and editing a Remove takes the simple path. Editing an Add
                // with any other remark reaches the alert, because every Add on such a stage
                // counts as a transfer now.
                bool wasFromProd = isAutoFlow && EditingTransaction.AddRemove == 1
                    && IsFromProductionStageRemark(EditingTransaction.Remarks);
                bool nowIsFromProd = isAutoFlow && CurrentAddRemove == 1;

                if (wasFromProd && nowIsFromProd)
                {
                    bool ok = await SaveEditTransferAsync(hatcheryId, prodMonth, prodYear, quantity, now);
                    if (!ok) return;
                }
                else if (!wasFromProd && !nowIsFromProd)
                {
                    await SaveEditSimpleAsync(prodMonth, prodYear, quantity, now);
                }
                else
                {
                    await ShowAlert("Validation", "Changing transfer type is not supported. Please keep 'From Production Stage' or create a new record.");
                    return;
                }

                // Edits change the record object in place. RecentRecords holds the same instances
                // as _allTransactions, so when the record came from there, the recomputed totals
                // already include the new values.
                UpdateStatsForCurrentSelection();
            }

            EditingTransaction = null;
            // The sheet closes before the sync attempt and the success alert.
            RequestCloseBottomSheet?.Invoke(this, EventArgs.Empty);

            // Offline sessions skip the push; the rows stay with IsSynced set to 0.
            if (AppSession.IsOnlineLogin)
                await TrySyncToServerAsync();

            await ShowAlert("Success", CurrentAddRemove == 1 ? "Quantity received successfully." : "Quantity removed successfully.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task TrySyncToServerAsync()
    {
        try
        {
            var result = await _pushSyncService.PushAllAsync();
            // A result with any failed item counts as a failed sync; the local rows are kept
            // either way.
            if (result.Failed > 0)
            {
                await ShowAlert("Sync Warning", "Data saved locally but could not sync to server. It will sync later.");
                return;
            }
            // The save still holds IsBusy, which would make LoadAsync return at once.
            IsBusy = false;
            // After a clean push, the list is reloaded from the database so the screen matches
            // what is stored.
            await LoadAsync();
        }
        catch
        {
            await ShowAlert("Sync Warning", "Data saved locally but could not sync to server. It will sync later.");
        }
    }

    public event EventHandler RequestCloseBottomSheet;

    private async Task LoadPreviousStageInfoAsync()
    {
        // Previous-stage info appears only for a Receive on stages with order above one, the same
        // condition under which SaveTransactionAsync performs a transfer.
        if (_stageOrder <= 1 || CurrentAddRemove != 1)
        {
            ShowPreviousStageInfo = false;
            PreviousStageName = string.Empty;
            PreviousStageAvailableText = string.Empty;
            return;
        }

        await _db.EnsureInitializedAsync();

        // The previous stage is the active stage whose id is one less than this one. If none is
        // found, the panel is hidden and the name and availability texts are left as they were.
        int previousStageId = _stageId - 1;
        var previousStage = await _db.Database.Table<ProductionStageMaster>()
            .Where(s => s.StageId == previousStageId && s.IsActive == 1)
            .FirstOrDefaultAsync();

        if (previousStage is null)
        {
            ShowPreviousStageInfo = false;
            return;
        }

        PreviousStageName = previousStage.StageName;

        if (SelectedSpecies is not null)
        {
            var udetail = await _db.Database.Table<Udetail>().FirstOrDefaultAsync();
            int hatcheryId = udetail?.HatcheryID ?? 0;
            // Availability is the previous stage's Add-minus-Remove sum for this hatchery and
            // species, read fresh from the database rather than from the in-memory list.
            double available = await GetAvailableQuantityInStageAsync(hatcheryId, SelectedSpecies.SpeciesId, previousStage.StageId);
            PreviousStageAvailableText = available.ToString("0.##", CultureInfo.InvariantCulture);
        }
        else
        {
            // Without a species, the panel still shows the stage name, with a dash for
            // availability.
            PreviousStageAvailableText = "—";
        }

        ShowPreviousStageInfo = true;
    }

    // ----------- Helper Methods -----------

    private async Task LoadSpeciesAsync()
    {
        try
        {
            // Unlike LoadAsync, this sets IsBusy without checking it. The finally block clears
            // IsBusy before InitializeAsync calls LoadAsync, so that load is not blocked.
            IsBusy = true;
            await _db.EnsureInitializedAsync();

            SpeciesOptions.Clear();
            var species = await _db.Database.Table<HatcherySpeciesMappingLocal>().ToListAsync();

            // With no mapping rows, SelectedSpecies stays null, so stats cover all species
            // combined and the dialog refuses to open.
            if (species.Count == 0) return;

            foreach (var s in species.OrderBy(m => m.SpeciesName))
            {
                SpeciesOptions.Add(new SelectableSpeciesItem
                {
                    SpeciesId = s.SpeciesId,
                    SpeciesName = s.SpeciesName,
                    IsSelected = false
                });
            }

            // This assignment triggers OnSelectedSpeciesChanged. At that point _allTransactions is
            // usually still empty, so zeros show until LoadAsync finishes.
            SelectedSpecies = SpeciesOptions.FirstOrDefault();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// This generated hook runs whenever the selected species changes, whether set by code or by
    /// the picker.
    /// </summary>
    partial void OnSelectedSpeciesChanged(SelectableSpeciesItem value)
    {
        UpdateStatsForCurrentSelection();
    }

    private void UpdateStatsForCurrentSelection()
    {
        // With no transactions at all, every figure resets and the recent list empties, without
        // looking at the species.
        if (_allTransactions.Count == 0)
        {
            TotalQuantityText = "0";
            UpToLastMonthQuantityText = "0";
            RecentRecords.Clear();
            return;
        }

        IEnumerable<SeedProductionTransaction> query = _allTransactions;

        // A null species leaves the totals summed across all species of the stage.
        if (SelectedSpecies is not null)
        {
            query = query.Where(t => t.SpeciesId == SelectedSpecies.SpeciesId);
        }

        var filtered = query.ToList();

        var addTotal = filtered.Where(t => t.AddRemove == 1).Sum(t => t.Quantity);
        var removeTotal = filtered.Where(t => t.AddRemove == 2).Sum(t => t.Quantity);

        double total = addTotal - removeTotal;

        TotalQuantityText = total.ToString("0.##", CultureInfo.InvariantCulture);

        var now = DateTime.Now;
        // "Up to last month" counts records whose production month is before the first day of the
        // current month, whatever their CreatedOn. In May, April records count and May records do
        // not.
        var firstOfThisMonth = new DateTime(now.Year, now.Month, 1);

        var uptoQuery = filtered.Where(t =>
            new DateTime(t.ProductionYear, t.ProductionMonth, 1) < firstOfThisMonth)
            .ToList();

        var uptoAdd = uptoQuery.Where(t => t.AddRemove == 1).Sum(t => t.Quantity);
        var uptoRemove = uptoQuery.Where(t => t.AddRemove == 2).Sum(t => t.Quantity);
        double uptoTotal = uptoAdd - uptoRemove;

        UpToLastMonthQuantityText = uptoTotal.ToString("0.##", CultureInfo.InvariantCulture);

        // Recent 10 records for current selection
        var recentList = filtered
            .OrderByDescending(t => t.CreatedOn)
            .Take(10)
            .ToList();

        // The collection is rebuilt rather than diffed, so the view sees one Clear followed by up
        // to ten Adds.
        RecentRecords.Clear();
        foreach (var r in recentList)
        {
            RecentRecords.Add(r);
        }
    }

    /// <summary>
    /// Single-row insert, used for Removes on any stage and for Adds on a first stage. FYear is a
    /// year starting in April: March of year Y belongs to Y-1, and April of Y belongs to Y.
    /// </summary>
    private async Task<SeedProductionTransaction> SaveNewSimpleAsync(int hatcheryId, int prodMonth, int prodYear, double quantity, string createdOn)
    {
        var txn = new SeedProductionTransaction
        {
            Id = Guid.NewGuid().ToString(),
            HatcheryId = hatcheryId,
            SpeciesId = SelectedSpecies.SpeciesId,
            StageId = _stageId,
            ProductionMonth = prodMonth,
            ProductionYear = prodYear,
            Quantity = quantity,
            FYear = prodMonth >= 4 ? prodYear : prodYear - 1,
            AddRemove = CurrentAddRemove,
            Remarks = SelectedRemark?.RemarkName,
            CreatedOn = createdOn,
            LastModifiedOn = createdOn,
            IsDeleted = 0,
            IsSynced = 0
        };

        // The new record gets a fresh GUID string as its Id and starts with IsSynced set to 0.
        await _db.Database.InsertAsync(txn);
        return txn;
    }

    /// <summary>
    /// Find the ID of the active stage preceding the current one.
    /// </summary>
    private async Task<int?> GetPreviousStageIdAsync()
    {
        // This uses the same previous-stage rule as LoadPreviousStageInfoAsync: active, with an id
        // one less than this stage's.
        int previousStageId = _stageId - 1;
        var previousStage = await _db.Database.Table<ProductionStageMaster>()
            .Where(s => s.StageId == previousStageId && s.IsActive == 1)
            .FirstOrDefaultAsync();
        return previousStage?.StageId;
    }

    private async Task<SeedProductionTransaction> SaveNewTransferAsync(int hatcheryId, int prodMonth, int prodYear, double quantity, string createdOn)
    {
        int? previousStageId = await GetPreviousStageIdAsync();
        if (!previousStageId.HasValue)
        {
            await ShowAlert("Validation", "Previous stage not found. Please sync data and try again.");
            return null;
        }

        // If the previous stage has 100 available, a request for 120 is refused. A request for 80
        // writes a Remove of 80 there and an Add of 80 here.
        double available = await GetAvailableQuantityInStageAsync(hatcheryId, SelectedSpecies.SpeciesId, previousStageId.Value);
        if (quantity > available)
        {
            await ShowAlert("Validation", $"Not enough quantity in previous stage. Available: {available:0.##}, requested: {quantity:0.##}.");
            return null;
        }

        // Both rows of the pair share month, year, fiscal year, quantity and timestamp, which lets
        // later edits find one from the other.
        int fYear = prodMonth >= 4 ? prodYear : prodYear - 1;

        var prevTxn = new SeedProductionTransaction
        {
            Id = Guid.NewGuid().ToString(),
            HatcheryId = hatcheryId,
            SpeciesId = SelectedSpecies.SpeciesId,
            StageId = previousStageId.Value,
            ProductionMonth = prodMonth,
            ProductionYear = prodYear,
            Quantity = quantity,
            FYear = fYear,
            AddRemove = 2,
            Remarks = "To Next Phase",
            CreatedOn = createdOn,
            LastModifiedOn = createdOn,
            IsDeleted = 0,
            IsSynced = 0
        };

        var currentTxn = new SeedProductionTransaction
        {
            Id = Guid.NewGuid().ToString(),
            HatcheryId = hatcheryId,
            SpeciesId = SelectedSpecies.SpeciesId,
            StageId = _stageId,
            ProductionMonth = prodMonth,
            ProductionYear = prodYear,
            Quantity = quantity,
            FYear = fYear,
            AddRemove = 1,
            Remarks = "From Production Stage",
            CreatedOn = createdOn,
            LastModifiedOn = createdOn,
            IsDeleted = 0,
            IsSynced = 0
        };

        // The previous-stage removal is written before the current-stage receipt, as two separate
        // inserts.
        await _db.Database.InsertAsync(prevTxn);
        await _db.Database.InsertAsync(currentTxn);

        return currentTxn;
    }

    private async Task SaveEditSimpleAsync(int prodMonth, int prodYear, double quantity, string modifiedOn)
    {
        // Returns without writing when there is no edit target.
        if (EditingTransaction is null) return;

        // The record takes the currently selected species and remark. Its CreatedOn and HatcheryId
        // are left unchanged.
        EditingTransaction.SpeciesId = SelectedSpecies.SpeciesId;
        EditingTransaction.StageId = _stageId;
        EditingTransaction.ProductionMonth = prodMonth;
        EditingTransaction.ProductionYear = prodYear;
        EditingTransaction.Quantity = quantity;
        EditingTransaction.FYear = prodMonth >= 4 ? prodYear : prodYear - 1;
        EditingTransaction.AddRemove = CurrentAddRemove;
        EditingTransaction.Remarks = SelectedRemark?.RemarkName;
        EditingTransaction.LastModifiedOn = modifiedOn;
        EditingTransaction.IsSynced = 0;

        await _db.Database.UpdateAsync(EditingTransaction);
    }

    private async Task<bool> SaveEditTransferAsync(int hatcheryId, int prodMonth, int prodYear, double quantity, string modifiedOn)
    {
        if (EditingTransaction is null) return false;

        int? previousStageId = await GetPreviousStageIdAsync();
        if (!previousStageId.HasValue)
        {
            await ShowAlert("Validation", "Previous stage not found. Please sync data and try again.");
            return false;
        }

        // The pair is found by CreatedOn. If it is missing, the edit is refused rather than
        // updating only one side.
        var linkedPrevTxn = await FindLinkedPreviousStageTransactionAsync(EditingTransaction, previousStageId.Value);
        if (linkedPrevTxn == null)
        {
            await ShowAlert("Validation", "Linked previous stage record not found. Cannot edit this transfer.");
            return false;
        }

        double availPrev = await GetAvailableQuantityInStageAsync(
            hatcheryId, EditingTransaction.SpeciesId, previousStageId.Value);
        // The linked removal is already subtracted in availPrev, so it is added back. With
        // previous-stage Adds of 100 and a linked removal of 30, availPrev is 70, the check uses
        // 100, and the transfer can grow up to 100.
        double availableForCheck = availPrev + linkedPrevTxn.Quantity;

        if (quantity > availableForCheck)
        {
            await ShowAlert("Validation", $"Not enough quantity in previous stage. Available: {availableForCheck:0.##}, requested: {quantity:0.##}.");
            return false;
        }

        int fYear = prodMonth >= 4 ? prodYear : prodYear - 1;

        EditingTransaction.SpeciesId = SelectedSpecies.SpeciesId;
        EditingTransaction.StageId = _stageId;
        EditingTransaction.ProductionMonth = prodMonth;
        EditingTransaction.ProductionYear = prodYear;
        EditingTransaction.Quantity = quantity;
        EditingTransaction.FYear = fYear;
        EditingTransaction.AddRemove = 1;
        EditingTransaction.Remarks = "From Production Stage";
        EditingTransaction.LastModifiedOn = modifiedOn;
        EditingTransaction.IsSynced = 0;

        // The linked removal gets the same month, quantity and fiscal year. CreatedOn is untouched
        // on both rows, so the pair still matches on later edits.
        linkedPrevTxn.ProductionMonth = prodMonth;
        linkedPrevTxn.ProductionYear = prodYear;
        linkedPrevTxn.Quantity = quantity;
        linkedPrevTxn.FYear = fYear;
        linkedPrevTxn.AddRemove = 2;
        linkedPrevTxn.Remarks = "To Next Phase";
        linkedPrevTxn.LastModifiedOn = modifiedOn;
        linkedPrevTxn.IsSynced = 0;

        // The previous-stage row is updated first, then the current-stage row.
        await _db.Database.UpdateAsync(linkedPrevTxn);
        await _db.Database.UpdateAsync(EditingTransaction);

        return true;
    }

    private async Task<double> GetAvailableQuantityInStageAsync(int hatcheryId, int speciesId, int stageId)
    {
        // Every remark is counted, including transfers, and deleted rows are excluded; this is
        // what the transfer checks compare requests against.
        var all = await _db.Database.Table<SeedProductionTransaction>()
            .Where(t => t.IsDeleted == 0 && t.HatcheryId == hatcheryId && t.SpeciesId == speciesId && t.StageId == stageId)
            .ToListAsync();

        double add = all.Where(t => t.AddRemove == 1).Sum(t => t.Quantity);
        double remove = all.Where(t => t.AddRemove == 2).Sum(t => t.Quantity);
    
        return add - remove;
    }

    private async Task<SeedProductionTransaction> FindLinkedPreviousStageTransactionAsync(SeedProductionTransaction currentTxn, int previousStageId)
    {
        // The link is an exact match on the shared CreatedOn string plus the fixed transfer
        // remark. If several rows match, the first returned is used.
        var prevTransactions = await _db.Database.Table<SeedProductionTransaction>()
            .Where(t => t.IsDeleted == 0
                     && t.HatcheryId == currentTxn.HatcheryId
                     && t.SpeciesId == currentTxn.SpeciesId
                     && t.StageId == previousStageId
                     && t.AddRemove == 2
                     && t.Remarks == "To Next Phase"
                     && t.CreatedOn == currentTxn.CreatedOn)
            .ToListAsync();

        return prevTransactions.FirstOrDefault();
    }

    private static bool IsFromProductionStageRemark(string remark)
    {
        // Case-insensitive, so a remark stored as "from production stage" still counts as a
        // transfer.
        return string.Equals(remark, "From Production Stage", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task ShowAlert(string title, string message)
    {
        // Shown on the application's current main page, with a single OK button.
        await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(title, message, "OK");
    }

    private static async Task<bool> ShowConfirmAsync(string title, string message)
    {
        // Returns true only when Confirm is tapped.
        return await Microsoft.Maui.Controls.Application.Current.MainPage.DisplayAlert(title, message, "Confirm", "Cancel");
    }
}
