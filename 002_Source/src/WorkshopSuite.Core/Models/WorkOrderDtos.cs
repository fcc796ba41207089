/*
 * Data shapes for work orders: a list row, a line item, and a full record with its items. Status
 * and ItemType are plain text here. DtoMapping fills them with enum member names via ToString, so
 * any comparison must use those exact names. DtoMapping.WorkOrderSummary and DtoMapping.Item fill
 * the list row and the items from the database entities.
 */
namespace WorkshopSuite.Models;

public sealed class WorkOrderSummaryDto
{
    public int WorkOrderId { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Nullable, unlike WorkOrderDetailDto.Items. DtoMapping.WorkOrderSummary sets it, but a
    /// summary built any other way may leave it null, so readers have to check it.
    /// </summary>
    public List<WorkOrderItemDto>? Items { get; set; }
}

public sealed class WorkOrderItemDto
{
    public int WorkOrderItemId { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// DtoMapping.Item copies this from the entity's Total. Nothing here derives it from Quantity,
    /// UnitPrice and Discount.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// LaborHours and LaborRate are null when the item carries no labor figures.
    /// </summary>
    public decimal? LaborHours { get; set; }
    public decimal? LaborRate { get; set; }
}

public sealed class WorkOrderDetailDto
{
    public int WorkOrderId { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public string? CustomerPhone { get; set; }
    public int VehicleId { get; set; }
    public string Vehicle { get; set; } = string.Empty;
    public string? VehicleVin { get; set; }
    public string? VehiclePlate { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? ScheduledDate { get; set; }
    /// <summary>
    /// Null when no technician is assigned.
    /// </summary>
    public int? AssignedTechnicianId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CustomerConcerns { get; set; }
    public string? TechnicianNotes { get; set; }
    public string? InternalNotes { get; set; }
    /// <summary>
    /// MileageIn and MileageOut are both optional and not checked against each other.
    /// </summary>
    public int? MileageIn { get; set; }
    public int? MileageOut { get; set; }
    public decimal TaxRate { get; set; }
    public decimal DiscountRate { get; set; }
    /// <summary>
    /// Two independent flags, so approval is recorded separately from whether the order is an
    /// estimate.
    /// </summary>
    public bool IsEstimate { get; set; }
    public bool CustomerApproved { get; set; }
    public List<WorkOrderItemDto> Items { get; set; } = new();
}
