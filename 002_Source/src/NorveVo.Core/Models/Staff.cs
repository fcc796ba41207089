/*
 * Staff member with role, pay rate, login details and technician PIN data.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NorveVo.Core.Models;

public class Staff
{
    public int StaffId { get; set; }
    public string StaffNumber { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Username { get; set; }
    public string? PasswordHash { get; set; }
    public StaffRole Role { get; set; }
    public decimal HourlyRate { get; set; }
    public DateTime HireDate { get; set; }
    public bool IsActive { get; set; }
    public bool CanLogin { get; set; }
    public string? TechnicianPinHash { get; set; }
    public string? TechnicianPinSalt { get; set; }
    public DateTime? TechnicianPinUpdatedAt { get; set; }

    public ICollection<WorkOrder> AssignedWorkOrders { get; set; } = new List<WorkOrder>();

    /// <summary>
    /// FullName is built in memory, so with both names empty it is a single space.
    /// </summary>
    [NotMapped]
    public string FullName => $"{FirstName} {LastName}";
}
