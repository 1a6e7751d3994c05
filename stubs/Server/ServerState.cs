// Stand-in for the hatchery backend: the in-memory data and its loading from seed.json.
using System.Text.Json;

namespace VELVELIA.StubServer;

public record Species(int SpeciesId, string SpeciesName);
public record Stage(int StageId, string StageName, int StageOrder, int IsActive);
public record Remark(int RemarkId, string RemarkName, string? ModuleType, int? AddRemove, int IsActive);
public record EnergySourceMaster(int EnergySourceId, string EnergySourceName);
public record PhotoCategory(int Id, string Name);

public class User
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public int HatcheryId { get; set; }
    public bool IsTempPassword { get; set; }
}

/// <summary>Both the PUT body and the stored profile part; a PUT turns missing bools into false.</summary>
public class Infrastructure
{
    public int? OverheadTankCapacityLitres { get; set; }
    public int? NoOfBreedingTanks { get; set; }
    public int? NoOfIncubationTanks { get; set; }
    public int? NoOfNurseryPonds { get; set; }
    public int? NoOfBroodstockPonds { get; set; }
    public bool? AerationSystemAvailable { get; set; }
    public int? NoOfAirBlowers { get; set; }
    public bool? LaboratoryAvailable { get; set; }
    public bool? QuarantineFacilityAvailable { get; set; }
}

public record Energy(string? EnergyType, int? PumpCount, bool GeneratorAvailable);

public class Hatchery
{
    public int HatcheryId { get; set; }
    public string HatcheryName { get; set; } = "";
    public string? Address { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? WaterSource { get; set; }
    public Infrastructure? Infrastructure { get; set; }
    public List<int> SpeciesIds { get; set; } = new();
    public List<Energy> EnergySources { get; set; } = new();
}

/// <summary>A pushed row (broodstock or seed production) as the server keeps it; the push body binds to it too.</summary>
public abstract class Row
{
    public Guid Id { get; set; }
    public int HatcheryId { get; set; }
    public int SpeciesId { get; set; }
    public int? FYear { get; set; }
    public int AddRemove { get; set; }
    public int ProductionMonth { get; set; }
    public int ProductionYear { get; set; }
    public bool IsDeleted { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime LastModifiedOn { get; set; }
}

public class Broodstock : Row
{
    public int MaleCount { get; set; }
    public int FemaleCount { get; set; }
    public decimal? AvgMaleWeightKg { get; set; }
    public decimal? AvgFemaleWeightKg { get; set; }
}

public class SeedProduction : Row
{
    public int StageId { get; set; }
    public decimal Quantity { get; set; }
}

public class Price
{
    public int PriceId { get; set; }
    public int HatcheryId { get; set; }
    public int SpeciesId { get; set; }
    public string Stage { get; set; } = "";
    public decimal RatePerUnitCount { get; set; }
    public int UnitCount { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public bool IsActive { get; set; }
}

public record Farmer(int FarmerId, int HatcheryId, string FarmerCode, string FarmerName, string Mobile);
public record SaleItem(int SpeciesId, string Stage, decimal Quantity, decimal Rate);

public record SaleOrder(int SaleOrderId, int FarmerId, DateTime SaleDate, List<SaleItem> Items)
{
    public decimal Total => Items.Sum(i => i.Quantity * i.Rate);
}

/// <summary>A payment: made on a sale order (SaleOrderId set) or received later (SaleOrderId null).</summary>
public record Payment(int TransactionId, int FarmerId, int? SaleOrderId, DateTime TransactionDate, decimal Amount,
    string PaymentMode, string? ReferenceNumber, string? Remarks);

public record Photo(int PhotoId, int HatcheryId, int CategoryId, DateOnly TakenDate, string? Remarks, string FileName, long Size, byte[] Bytes);

/// <summary>
/// All the server's data. One instance per <see cref="StubServer.Create"/>; reach it with
/// <c>app.Services.GetRequiredService&lt;ServerState&gt;()</c>. Requests run one at a time (see <see cref="Gate"/>).
/// </summary>
public class ServerState
{
    public SemaphoreSlim Gate { get; } = new(1, 1);
    public List<Species> Species { get; } = new();
    public List<Stage> Stages { get; } = new();
    public List<Remark> Remarks { get; } = new();
    public List<EnergySourceMaster> EnergySources { get; } = new();
    public List<PhotoCategory> PhotoCategories { get; } = new();
    public List<User> Users { get; } = new();
    public List<Hatchery> Hatcheries { get; } = new();
    public List<Broodstock> Broodstock { get; } = new();
    public List<SeedProduction> SeedProduction { get; } = new();
    public List<Price> Prices { get; } = new();
    public List<Farmer> Farmers { get; } = new();
    public List<SaleOrder> Orders { get; } = new();
    public List<Payment> Payments { get; } = new();
    public List<Photo> Photos { get; } = new();
    public Dictionary<string, User> Tokens { get; } = new();

    public decimal Balance(int farmerId) =>
        Orders.Where(o => o.FarmerId == farmerId).Sum(o => o.Total) - Payments.Where(p => p.FarmerId == farmerId).Sum(p => p.Amount);

    public string SpeciesName(int id) => Species.FirstOrDefault(s => s.SpeciesId == id)?.SpeciesName ?? "";

    public int NextId<T>(IEnumerable<T> rows, Func<T, int> id) => rows.Select(id).DefaultIfEmpty().Max() + 1;

    public static ServerState Load(string path)
    {
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                   ?? throw new InvalidDataException($"Empty seed file {path}");
        var s = new ServerState();
        s.Species.AddRange(seed.Species); s.Stages.AddRange(seed.Stages); s.Remarks.AddRange(seed.Remarks);
        s.EnergySources.AddRange(seed.EnergySources); s.PhotoCategories.AddRange(seed.PhotoCategories);
        s.Users.AddRange(seed.Users); s.Hatcheries.AddRange(seed.Hatcheries); s.Prices.AddRange(seed.Prices);
        var now = DateTime.UtcNow;
        foreach (var r in seed.Broodstock.Concat<IRelative>(seed.SeedProduction))
        {
            var row = (Row)r;
            var on = now.AddMonths(-r.MonthsAgo);
            (row.ProductionMonth, row.ProductionYear, row.CreatedOn, row.LastModifiedOn) = (on.Month, on.Year, on, on);
            row.FYear ??= on.Month >= 4 ? on.Year : on.Year - 1;
        }
        s.Broodstock.AddRange(seed.Broodstock); s.SeedProduction.AddRange(seed.SeedProduction);
        foreach (var f in seed.Farmers)
        {
            s.Farmers.Add(new Farmer(f.FarmerId, f.HatcheryId, f.FarmerCode, f.FarmerName, f.Mobile));
            foreach (var o in f.Orders ?? [])
            {
                var order = new SaleOrder(s.Orders.Count + 1, f.FarmerId, now.AddDays(-o.DaysAgo), o.Items);
                s.Orders.Add(order);
                foreach (var p in o.Payments ?? []) s.AddPayment(f.FarmerId, order.SaleOrderId, order.SaleDate, p);
            }
            foreach (var p in f.Payments ?? []) s.AddPayment(f.FarmerId, null, now.AddDays(-p.DaysAgo), p);
        }
        return s;
    }

    private void AddPayment(int farmerId, int? orderId, DateTime on, SeedPayment p) =>
        Payments.Add(new Payment(Payments.Count + 1, farmerId, orderId, on, p.Amount, p.PaymentMode, p.ReferenceNumber, p.Remarks));

    // seed.json shapes: stored rows plus relative dates, resolved in Load.
    private interface IRelative { int MonthsAgo { get; } }
    private class SeedBroodstock : Broodstock, IRelative { public int MonthsAgo { get; set; } }
    private class SeedProductionRow : SeedProduction, IRelative { public int MonthsAgo { get; set; } }
    private record SeedPayment(int DaysAgo, decimal Amount, string PaymentMode, string? ReferenceNumber, string? Remarks);
    private record SeedOrder(int DaysAgo, List<SaleItem> Items, List<SeedPayment>? Payments);
    private record SeedFarmer(int FarmerId, int HatcheryId, string FarmerCode, string FarmerName, string Mobile, List<SeedOrder>? Orders, List<SeedPayment>? Payments);
    private class SeedFile
    {
        public List<Species> Species { get; set; } = new();
        public List<Stage> Stages { get; set; } = new();
        public List<Remark> Remarks { get; set; } = new();
        public List<EnergySourceMaster> EnergySources { get; set; } = new();
        public List<PhotoCategory> PhotoCategories { get; set; } = new();
        public List<User> Users { get; set; } = new();
        public List<Hatchery> Hatcheries { get; set; } = new();
        public List<SeedBroodstock> Broodstock { get; set; } = new();
        public List<SeedProductionRow> SeedProduction { get; set; } = new();
        public List<Price> Prices { get; set; } = new();
        public List<SeedFarmer> Farmers { get; set; } = new();
    }
}
