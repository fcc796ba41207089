/*
 * Past service entry for a vehicle. It has an optional linked technician and a free-text
 * PerformedBy name; the two are kept apart.
 */
namespace NorveVo.Core.Models;

public class ServiceRecord
{
    public int ServiceRecordId { get; set; }
    public int VehicleId { get; set; }
    public DateTime ServiceDate { get; set; }
    public string ServiceType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int? MileageAtService { get; set; }
    public decimal? Cost { get; set; }
    public int? TechnicianId { get; set; }
    public Staff? Technician { get; set; }
    public string PerformedBy { get; set; } = string.Empty;
    public string? PartsUsed { get; set; }
    public string? Notes { get; set; }
}
