/*
 * Plain data shapes for the mobile app with no logic: a payload for pushing seed production
 * entries, per-stage stock display items, a sync queue row and a user detail row mapped by SQLite
 * attributes, and a coordinates update payload.
 */
namespace VELVELIA.Mobile.Models;

public class MobileSeedProductionPushDto
{
    public Guid Id { get; set; }
    public int SpeciesId { get; set; }
    public int StageId { get; set; }
    public int ProductionMonth { get; set; }
    public int ProductionYear { get; set; }
    public decimal Quantity { get; set; }
    public int? FYear { get; set; }
    public byte AddRemove { get; set; }
    public bool IsDeleted { get; set; }
    public string Remarks { get; set; }
}

public class StageStockItem
{
    public string StageName { get; set; } = string.Empty;
    public string? StageImage { get; set; } = string.Empty;
    /// <summary>
    /// Quantity is kept as text and starts at "0" until a value is assigned.
    /// </summary>
    public string StockQty { get; set; } = "0";
}

public class SyncQueueItem
{
    /// <summary>
    /// SQLite assigns Id on insert.
    /// </summary>
    [SQLite.PrimaryKey, SQLite.AutoIncrement]
    public int Id { get; set; }

    public string? EntityType { get; set; }
    public int EntityId { get; set; }
    public bool IsSynced { get; set; } = false;
    public DateTime CreatedOn { get; set; }
}

[SQLite.Table("Udetail")]
public class Udetail
{
    /// <summary>
    /// Uid has no AutoIncrement, so the caller supplies it.
    /// </summary>
    [SQLite.PrimaryKey]
    public int Uid { get; set; }

    public string? Username { get; set; }
    public string? HatcheryName { get; set; }
    public int HatcheryID { get; set; }
    public string? MPIN { get; set; }
    public bool Pincreated { get; set; }
}

public class UpdateHatcheryCoordinatesDto
{
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
}
