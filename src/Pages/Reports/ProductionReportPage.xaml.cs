/*
 * Builds a monthly production summary from the local seed production rows that are not flagged
 * deleted, naming each stage from the local stage table. Both tables are read on each appearance,
 * so newly saved rows show the next time the page appears.
 */
using System.Globalization;
using VELVELIA.Mobile.Data;
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Pages.Reports;

public partial class ProductionReportPage : ContentPage
{
    private readonly LocalDbContext _db;

    public ProductionReportPage(LocalDbContext db)
    {
        InitializeComponent();
        _db = db;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _db.EnsureInitializedAsync();

        var transactions = await _db.Database.Table<SeedProductionTransaction>().Where(t => t.IsDeleted == 0).ToListAsync();
        var stages = await _db.Database.Table<ProductionStageMaster>().ToListAsync();

        // One row per stage and production month, newest month first, stages in their order.
        var rows = transactions
            .GroupBy(t => (t.StageId, t.ProductionYear, t.ProductionMonth))
            .Select(g =>
            {
                // A stage missing from the table still gets a row, named "Stage 7" for StageId 7
                // and sorted by that id.
                var stage = stages.FirstOrDefault(s => s.StageId == g.Key.StageId);
                return new ReportRow
                {
                    StageName = stage?.StageName ?? $"Stage {g.Key.StageId}",
                    StageOrder = stage?.StageOrder ?? g.Key.StageId,
                    Month = new DateTime(g.Key.ProductionYear, g.Key.ProductionMonth, 1),
                    Received = g.Where(t => t.AddRemove == 1).Sum(t => t.Quantity),
                    Removed = g.Where(t => t.AddRemove == 2).Sum(t => t.Quantity)
                };
            })
            .OrderByDescending(r => r.Month)
            .ThenBy(r => r.StageOrder)
            .ToList();

        ReportCollectionView.ItemsSource = rows;
        StatusLabel.Text = "No production recorded yet.";
        StatusLabel.IsVisible = rows.Count == 0;
    }

    private sealed class ReportRow
    {
        public string StageName { get; init; } = string.Empty;
        public int StageOrder { get; init; }
        public DateTime Month { get; init; }
        public double Received { get; init; }
        public double Removed { get; init; }

        public string MonthDisplay => Month.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        public string QuantityDisplay =>
            string.Format(CultureInfo.InvariantCulture, "Received {0:0.##}  Removed {1:0.##}  Net {2:0.##}", Received, Removed, Received - Removed);
    }
}
