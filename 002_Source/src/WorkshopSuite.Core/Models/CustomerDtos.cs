/*
 * Plain data shapes for customers: a list row with totals and counts, a full record with its work
 * orders and invoices, the fields sent to create or update one, and a row for repeat-customer
 * reporting. They hold no logic. In the code shown, only DtoMapping.CustomerSummariesAsync fills
 * one of them, the list row.
 */
namespace WorkshopSuite.Models;

public sealed class CustomerSummaryDto
{
    public int CustomerId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public DateTime CreatedDate { get; set; }
    /// <summary>
    /// Null when the customer has no work orders. Otherwise DtoMapping sets it to the latest work
    /// order creation date.
    /// </summary>
    public DateTime? LastVisit { get; set; }
    /// <summary>
    /// DtoMapping fills this with the sum of payment amounts on the customer's invoices, not the
    /// invoice totals, so an unpaid invoice adds 0.
    /// </summary>
    public decimal TotalSpent { get; set; }
    public int VehicleCount { get; set; }
    public int WorkOrderCount { get; set; }
}

public sealed class CustomerDetailDto
{
    public int CustomerId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? PostalCode { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? LastVisit { get; set; }
    public List<WorkOrderSummaryDto> WorkOrders { get; set; } = new();
    public List<InvoiceSummaryDto> Invoices { get; set; } = new();
}

public sealed class CustomerUpsertDto
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Unlike in the read shapes, email and phone are non-nullable here and default to empty text.
    /// The phone property is named PhoneNumber rather than Phone.
    /// </summary>
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? PostalCode { get; set; }
    public string? Notes { get; set; }
}

public sealed class RepeatCustomerDto
{
    public string CustomerName { get; set; } = string.Empty;
    public decimal TotalSpent { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstVisit { get; set; }
    public DateTime? LastVisit { get; set; }
}
