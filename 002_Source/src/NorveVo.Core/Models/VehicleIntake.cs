/*
 * Vehicle check-in request. It keeps copies of the customer's name, vehicle name and phone, so it
 * stays readable after the set-null delete rule clears VehicleId. The customer link is optional as
 * well.
 */
using System.ComponentModel.DataAnnotations;

namespace NorveVo.Core.Models;

public class VehicleIntake
{
    [Key]
    public int IntakeId { get; set; }
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }
    public DateTime SubmittedAt { get; set; }
    public IntakeStatus Status { get; set; }
    public string CustomerFullName { get; set; } = string.Empty;
    public string VehicleDisplayName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? VIN { get; set; }
    public int? CurrentMileage { get; set; }
    public string ComplaintDescription { get; set; } = string.Empty;
    public string? ServiceRequested { get; set; }
    public string UrgencyLevel { get; set; } = string.Empty;
    public DateTime? ProcessedAt { get; set; }
}
