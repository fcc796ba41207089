/*
 * Flat read model for one submitted intake, carrying customer contact, vehicle and complaint
 * details along with its status and submission time.
 */
using System;
using NorveVo.Core.Models;

namespace WorkshopSuite.Models;

public sealed class IntakeSummaryDto
{
    public int IntakeId { get; set; }
    public string CustomerFullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Vin { get; set; }
    public int? CurrentMileage { get; set; }
    public string VehicleDisplayName { get; set; } = string.Empty;
    public string? ServiceRequested { get; set; }
    public string ComplaintDescription { get; set; } = string.Empty;
    public DateTime SubmittedAt { get; set; }
    public IntakeStatus Status { get; set; }
    public string UrgencyLevel { get; set; } = string.Empty;
    /// <summary>
    /// Both ids are nullable, so an intake may carry no customer or vehicle id.
    /// </summary>
    public int? CustomerId { get; set; }
    public int? VehicleId { get; set; }
}
