/*
 * Data shapes for vehicles and their service history: a list row with the owner's name, a detail
 * stub holding only the id, the input for creating or editing a vehicle, service records as read
 * and as input, and a row for the vehicle report. Names differ between the read and input shapes,
 * for example Vin against VIN. Mileage is required when read but optional on input. Because of
 * both, any mapping between them has to be written out property by property.
 */
namespace WorkshopSuite.Models;

public sealed class VehicleSummaryDto
{
    public int VehicleId { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int Year { get; set; }
    public string Vin { get; set; } = string.Empty;
    public string? LicensePlate { get; set; }
    public string? Color { get; set; }
    public int Mileage { get; set; }
    public string? EngineType { get; set; }
    public string? Transmission { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Carries only the id. Make, model, owner and the other vehicle fields are on VehicleSummaryDto.
/// </summary>
public sealed class VehicleDetailDto
{
    public int VehicleId { get; set; }
}

public sealed class VehicleUpsertDto
{
    public int CustomerId { get; set; }
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int Year { get; set; }
    /// <summary>
    /// Spelled VIN here but Vin on VehicleSummaryDto and VehicleReportRowDto, so the two names do
    /// not line up automatically.
    /// </summary>
    public string VIN { get; set; } = string.Empty;
    public string? LicensePlate { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Nullable, so an edit can leave the mileage out. The read shape uses a plain int, which reads
    /// 0 when no value was set.
    /// </summary>
    public int? Mileage { get; set; }
    public string? EngineType { get; set; }
    public string? Transmission { get; set; }
    public string? Notes { get; set; }
}

public sealed class ServiceRecordDto
{
    public int ServiceRecordId { get; set; }
    public int VehicleId { get; set; }
    public DateTime ServiceDate { get; set; }
    public string ServiceType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int? MileageAtService { get; set; }
    public decimal? Cost { get; set; }
    /// <summary>
    /// A free-text name and an optional staff id are both carried, so a record can name someone
    /// without a staff id.
    /// </summary>
    public string? PerformedBy { get; set; }
    public int? TechnicianId { get; set; }
    /// <summary>
    /// A single free-text field, not links to inventory part rows.
    /// </summary>
    public string? PartsUsed { get; set; }
    public string? Notes { get; set; }
}

public sealed class ServiceRecordUpsertDto
{
    public DateTime ServiceDate { get; set; }
    public string ServiceType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int? MileageAtService { get; set; }
    /// <summary>
    /// Nullable, so a service can be recorded without a cost.
    /// </summary>
    public decimal? Cost { get; set; }
    public int? TechnicianId { get; set; }
    public string? PerformedBy { get; set; }
    public string? PartsUsed { get; set; }
    public string? Notes { get; set; }
}

public sealed class VehicleReportRowDto
{
    public string CustomerName { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
    public string? LicensePlate { get; set; }
    public string? Vin { get; set; }
    /// <summary>
    /// Null when the vehicle has no service date to show.
    /// </summary>
    public DateTime? LastServiceDate { get; set; }
    public int WorkOrderCount { get; set; }
}
