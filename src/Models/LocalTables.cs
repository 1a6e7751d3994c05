/*
 * Defines the sqlite-net tables of the offline store. Flags are stored as int 0 or 1 and
 * timestamps as text; the production report reads only rows whose IsDeleted is 0, so a flagged row
 * stays in the table but drops out of its totals. Most tables have a fixed key, so InsertOrReplace
 * overwrites the row for that id, as the coordinates page does by hatchery id.
 */
using SQLite;

namespace VELVELIA.Mobile.Models;

public class HatcheryBroodstockTransaction
{
    /// <summary>
    /// Text key; the push and server shapes carry the same id as a Guid.
    /// </summary>
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public int HatcheryId { get; set; }
    public int SpeciesId { get; set; }
    public int MaleCount { get; set; }
    public int FemaleCount { get; set; }
    /// <summary>
    /// Weights are double here but decimal in the push and server shapes.
    /// </summary>
    public double? AvgMaleWeightKg { get; set; }
    public double? AvgFemaleWeightKg { get; set; }
    public int? FYear { get; set; }
    public int AddRemove { get; set; }
    public int ProductionMonth { get; set; }
    public int ProductionYear { get; set; }
    public string? Remarks { get; set; }
    public string CreatedOn { get; set; } = string.Empty;
    public string LastModifiedOn { get; set; } = string.Empty;
    public int IsDeleted { get; set; }
    public int IsSynced { get; set; }
}

public class SeedProductionTransaction
{
    [PrimaryKey]
    public string Id { get; set; } = string.Empty;
    public int HatcheryId { get; set; }
    public int SpeciesId { get; set; }
    public int StageId { get; set; }
    public int ProductionMonth { get; set; }
    public int ProductionYear { get; set; }
    public double Quantity { get; set; }
    public int FYear { get; set; }
    /// <summary>
    /// The report counts 1 as received and 2 as removed; any other value counts towards neither.
    /// </summary>
    public int AddRemove { get; set; }
    public string? Remarks { get; set; }
    public string CreatedOn { get; set; } = string.Empty;
    public string LastModifiedOn { get; set; } = string.Empty;
    public int IsDeleted { get; set; }
    public int IsSynced { get; set; }
}

/// <summary>Also the shape of the server's stage master.</summary>
public class ProductionStageMaster
{
    /// <summary>
    /// Keyed by the server's StageId, so the report can match transactions to a stage name and
    /// StageOrder.
    /// </summary>
    [PrimaryKey]
    public int StageId { get; set; }
    public string StageName { get; set; } = string.Empty;
    public int StageOrder { get; set; }
    public int IsActive { get; set; }
}

/// <summary>Also the shape of the server's remarks master; AddRemove null fits both directions.</summary>
public class RemarksMaster
{
    [PrimaryKey]
    public int RemarkId { get; set; }
    public string RemarkName { get; set; } = string.Empty;
    public string? ModuleType { get; set; }
    public int? AddRemove { get; set; }
    public int IsActive { get; set; }

    public override string ToString() => RemarkName;
}

public class HatcherySpeciesMappingLocal
{
    /// <summary>
    /// Auto-increment key, so nothing here stops the same hatchery and species pair being stored
    /// twice.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public int HatcheryId { get; set; }
    public int SpeciesId { get; set; }
    public string SpeciesName { get; set; } = string.Empty;
}

public class HatcheryPriceLocal
{
    [PrimaryKey]
    public int PriceId { get; set; }
    public int SpeciesId { get; set; }
    public string Stage { get; set; } = string.Empty;
    public decimal RatePerUnitCount { get; set; }
    public int UnitCount { get; set; }
    public int IsActive { get; set; }
}

public class HatcheryCoordinatesLocal
{
    /// <summary>
    /// One row per hatchery: InsertOrReplace with the same HatcheryId replaces the earlier
    /// coordinates.
    /// </summary>
    [PrimaryKey]
    public int HatcheryId { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
}

public class HatcheryInfrastructureLocal
{
    /// <summary>
    /// Keyed by hatchery too, so each hatchery has at most one infrastructure row.
    /// </summary>
    [PrimaryKey]
    public int HatcheryId { get; set; }
    public int? OverheadTankCapacityLitres { get; set; }
    public int? NoOfBreedingTanks { get; set; }
    public int? NoOfIncubationTanks { get; set; }
    public int? NoOfNurseryPonds { get; set; }
    public int? NoOfBroodstockPonds { get; set; }
    public bool AerationSystemAvailable { get; set; }
    public int? NoOfAirBlowers { get; set; }
    public bool LaboratoryAvailable { get; set; }
    public bool QuarantineFacilityAvailable { get; set; }
}

public class ProductionBatch
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
}
