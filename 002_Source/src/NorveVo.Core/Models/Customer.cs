/*
 * Customer record with contact details and stored visit and spending totals. FullName, TotalVisits
 * and TotalSpent are stored columns, not computed here. The customer report works out its own
 * revenue from work orders instead of using them.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NorveVo.Core.Models;

public class Customer
{
    public int CustomerId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? PostalCode { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? LastVisit { get; set; }
    public bool IsActive { get; set; }
    public int TotalVisits { get; set; }
    public decimal TotalSpent { get; set; }

    /// <summary>
    /// VehicleCount is not a column, so it is 0 after every load until a caller fills it.
    /// </summary>
    [NotMapped]
    public int VehicleCount { get; set; }

    public ICollection<WorkOrder> WorkOrders { get; set; } = new List<WorkOrder>();
}
