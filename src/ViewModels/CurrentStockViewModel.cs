/*
 * Shows current stock for the selected species: broodstock male and female counts with average
 * weights, and a net quantity for each production stage. Both transaction tables are loaded into
 * memory once per LoadDataAsync call. UpdateStats then filters those cached lists by species, so
 * changing the species never queries the database. The species list is loaded before the data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.ViewModels
{
    public partial class CurrentStockViewModel : ObservableObject
    {
        private readonly LocalDbContext _db;

        [ObservableProperty]
        private HatcherySpeciesMappingLocal selectedSpecies;

        [ObservableProperty]
        private int maleCount;

        [ObservableProperty]
        private int femaleCount;

        [ObservableProperty]
        private string avgMaleWeight = "0";

        [ObservableProperty]
        private string avgFemaleWeight = "0";

        [ObservableProperty]
        private bool isBusy;

        public ObservableCollection<HatcherySpeciesMappingLocal> SpeciesOptions { get; } = new();
        public ObservableCollection<StageStockItem> StageStocks { get; } = new();

        /// <summary>
        /// In-memory caches of non-deleted rows, replaced whole by LoadDataAsync and read by
        /// UpdateStats.
        /// </summary>
        private List<HatcheryBroodstockTransaction> _allBroodstockTxns = new();
        private List<SeedProductionTransaction> _allProductionTxns = new();

        public CurrentStockViewModel(LocalDbContext db)
        {
            _db = db;
            // The task is discarded, so the constructor returns before anything is loaded and the
            // bound properties keep their defaults until loading finishes.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await LoadSpeciesAsync();
            await LoadDataAsync();
        }

        private async Task LoadSpeciesAsync()
        {
            await _db.EnsureInitializedAsync();
            var all = await _db.Database.Table<HatcherySpeciesMappingLocal>().ToListAsync();
            SpeciesOptions.Clear();
            foreach (var s in all.OrderBy(m => m.SpeciesName))
                SpeciesOptions.Add(s);

            // Setting this fires OnSelectedSpeciesChanged and so UpdateStats while the caches are
            // still empty, which briefly shows zero stock until LoadDataAsync fills them.
            SelectedSpecies = SpeciesOptions.FirstOrDefault();
        }

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            // Skips a call made while a load is running, so overlapping refreshes cannot
            // interleave their list replacements.
            if (IsBusy) return;
            try
            {
                IsBusy = true;
                await _db.EnsureInitializedAsync();

                _allBroodstockTxns = await _db.Database.Table<HatcheryBroodstockTransaction>()
                    .Where(t => t.IsDeleted == 0).ToListAsync();

                _allProductionTxns = await _db.Database.Table<SeedProductionTransaction>()
                    .Where(t => t.IsDeleted == 0).ToListAsync();

                UpdateStats();
            }
            finally
            {
                // Runs even if a query throws, so the command is not left locked out.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Generated hook called after SelectedSpecies changes; it only recomputes from the cached
        /// lists.
        /// </summary>
        partial void OnSelectedSpeciesChanged(HatcherySpeciesMappingLocal? value)
        {
            UpdateStats();
        }

        /// <summary>
        /// Id is matched against StageId; array order sets the display order, and stages not listed
        /// here are never shown.
        /// </summary>
        private static readonly (int Id, string Name, string ImgName)[] StageInfos =
        {
            (2, "Received Eggs", "eggs.png"),
            (3, "Fertilized Eggs", "fertilized_egg.png"),
            (4, "Spawn Production", "spawn.png"),
            (5, "Fry Production", "fry.png"),
            (6, "Advance Fry Production", "advance_fry.png"),
            (7, "Fingerling Production", "fingerling.png")
        };

        private void UpdateStats()
        {
            // With no species selected, speciesId is null and every cached transaction is counted.
            var speciesId = SelectedSpecies?.SpeciesId;

            var broodTxns = speciesId.HasValue
                ? _allBroodstockTxns.Where(t => t.SpeciesId == speciesId.Value).ToList()
                : _allBroodstockTxns;

            // AddRemove 1 adds and 2 removes; any other value is ignored. Adds of 10 and 5 males
            // with a removal of 3 give 12.
            MaleCount = broodTxns.Where(t => t.AddRemove == 1).Sum(t => t.MaleCount)
                      - broodTxns.Where(t => t.AddRemove == 2).Sum(t => t.MaleCount);

            FemaleCount = broodTxns.Where(t => t.AddRemove == 1).Sum(t => t.FemaleCount)
                        - broodTxns.Where(t => t.AddRemove == 2).Sum(t => t.FemaleCount);

            // Plain mean of every positive recorded weight, not weighted by head count: 2.0 and
            // 2.4 give 2.2, shown as "2.2".
            var malesWeights = broodTxns.Where(t => t.AvgMaleWeightKg != null && t.AvgMaleWeightKg > 0)
                                        .Select(t => t.AvgMaleWeightKg!.Value).ToList();
            AvgMaleWeight = malesWeights.Count > 0
                ? Math.Round(malesWeights.Average(), 1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                : "0";

            var femalesWeights = broodTxns.Where(t => t.AvgFemaleWeightKg != null && t.AvgFemaleWeightKg > 0)
                                         .Select(t => t.AvgFemaleWeightKg!.Value).ToList();
            AvgFemaleWeight = femalesWeights.Count > 0
                ? Math.Round(femalesWeights.Average(), 1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                : "0";

            var prodTxns = speciesId.HasValue
                ? _allProductionTxns.Where(t => t.SpeciesId == speciesId.Value).ToList()
                : _allProductionTxns;

            // Rebuilt on every call, so each listed stage appears once even when its net quantity
            // is zero.
            StageStocks.Clear();
            foreach (var info in StageInfos)
            {
                var stageTxns = prodTxns.Where(t => t.StageId == info.Id).ToList();
                var inQty = stageTxns.Where(t => t.AddRemove == 1).Sum(t => t.Quantity);
                var outQty = stageTxns.Where(t => t.AddRemove == 2).Sum(t => t.Quantity);

                // Format "0.##" drops trailing zeros, so 12.50 shows as "12.5" and 7 as "7".
                StageStocks.Add(new StageStockItem
                {
                    StageName = info.Name,
                    StageImage = info.ImgName,
                    StockQty = (inQty - outQty).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                });
            }
        }
    }
}
