/*
 * Defines the JSON shapes AuthService exchanges with the backend. Shapes read from the server
 * mostly use nullable members, so a field the reply leaves out stays null, while several shapes
 * that are sent use plain bools and numbers, so they go out with a value. Both server transaction
 * shapes extend the matching push shapes with a hatchery id and timestamps.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VELVELIA.Mobile.Models;

/// <summary>The backend's reply envelope: Success, its Message, and the Data on success.</summary>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public T? Data { get; set; }
}

/// <summary>
/// Returned inside the login envelope; AuthService stores Token in SecureStorage, and its later
/// requests read the Bearer header from there.
/// </summary>
public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public int HatcheryId { get; set; }
    public string HatcheryName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public bool IsTempPassword { get; set; }
}

public class ProfileStatusDto
{
    public bool IsInfrastructureCompleted { get; set; }
    public bool IsEnergySourceCompleted { get; set; }
    public bool IsWaterSourceCompleted { get; set; }
    public bool IsSpeciesMappingCompleted { get; set; }
    public bool IsCoordinatesFilled { get; set; }
}

/// <summary>
/// Read from the profile endpoint; the coordinates page shows Latitude and Longitude in invariant
/// form, and a null one leaves its field empty.
/// </summary>
public class HatcheryProfileDto
{
    public int HatcheryId { get; set; }
    public string? HatcheryName { get; set; }
    public string? Address { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? WaterSource { get; set; }
    public HatcheryInfrastructureDto? HatcheryInfrastructure { get; set; }
}

/// <summary>
/// The read form of the infrastructure, where the yes/no fields are nullable; InfrastructureDto
/// below is the form sent back, with plain bools, so each flag is sent as true or false.
/// </summary>
public class HatcheryInfrastructureDto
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

public class InfrastructureDto
{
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

public class HatcheryFullDetailsDto
{
    public int HatcheryId { get; set; }
    public List<int>? SpeciesIds { get; set; }
    public List<string>? Species { get; set; }
    public List<EnergyDto>? EnergySources { get; set; }
}

/// <summary>
/// Read as a list inside the full details, and sent one at a time by the energy update.
/// </summary>
public class EnergyDto
{
    public string? EnergyType { get; set; }
    public int? PumpCount { get; set; }
    public bool GeneratorAvailable { get; set; }
}

public class EnergySourceMasterItem
{
    public int EnergySourceId { get; set; }
    public string EnergySourceName { get; set; } = string.Empty;
}

public class WaterSourceDto
{
    public string? WaterSource { get; set; }
}

/// <summary>
/// Starts as an empty list, so a save with nothing ticked sends an empty array rather than null.
/// </summary>
public class SpeciesDto
{
    public List<int> SpeciesIds { get; set; } = new();
}

/// <summary>A species with a tick; also the shape of the server's species master.</summary>
public partial class SelectableSpeciesItem : ObservableObject
{
    public int SpeciesId { get; set; }
    public string SpeciesName { get; set; } = string.Empty;

    /// <summary>
    /// The toolkit's generator turns this field into an IsSelected property that raises change
    /// notifications, so a bound tick updates the item.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}

public class MonthYearOption
{
    public int Month { get; set; }
    public int Year { get; set; }
    public string Display { get; set; } = string.Empty;

    /// <summary>
    /// Returning Display means any control that shows the object as text shows that label.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// Id is a Guid here but text in the local tables; AddRemove is a byte here while the local row
/// keeps an int.
/// </summary>
public class MobileBroodstockPushDto
{
    public Guid Id { get; set; }
    public int SpeciesId { get; set; }
    public int MaleCount { get; set; }
    public int FemaleCount { get; set; }
    public decimal? AvgMaleWeightKg { get; set; }
    public decimal? AvgFemaleWeightKg { get; set; }
    public int? FYear { get; set; }
    public byte AddRemove { get; set; }
    public int ProductionMonth { get; set; }
    public int ProductionYear { get; set; }
    public bool IsDeleted { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>A broodstock row as the server keeps it: the pushed fields with its hatchery and times.</summary>
public class ServerBroodstockTransactionDto : MobileBroodstockPushDto
{
    public int HatcheryId { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime LastModifiedOn { get; set; }
}

/// <summary>
/// The server's seed production row: the pushed fields plus hatchery id and times, as with
/// broodstock above.
/// </summary>
public class ServerSeedProductionTransactionDto : MobileSeedProductionPushDto
{
    public int HatcheryId { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime LastModifiedOn { get; set; }
}

public class HatcheryPriceDto
{
    public int PriceId { get; set; }
    public int? SpeciesId { get; set; }
    public string? SpeciesName { get; set; }
    public string? Stage { get; set; }
    public decimal? RatePerUnitCount { get; set; }
    public int? UnitCount { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>
/// The write form of a price: unlike HatcheryPriceDto every field has a value, and EffectiveFrom is
/// sent with each row.
/// </summary>
public class HatcheryPriceUpsertMobileDto
{
    public int PriceId { get; set; }
    public int SpeciesId { get; set; }
    public string Stage { get; set; } = string.Empty;
    public decimal RatePerUnitCount { get; set; }
    public int UnitCount { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public bool IsActive { get; set; }
}

public class PhotographCategoryItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    public override string ToString() => Name;
}

public class PhotoUploadResponseDto
{
    public int FileSizeKb { get; set; }
}
