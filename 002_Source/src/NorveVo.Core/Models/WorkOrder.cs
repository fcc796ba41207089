/*
 * Job for one customer's vehicle, with an optional technician and an optional one-to-one invoice.
 * It holds stored rates and money totals, and its items and status are its own. The reports sum
 * TotalAmount and leave out Cancelled orders. Nothing in this class works out the totals from
 * WorkOrderItems, so they hold whatever was last saved.
 */
namespace NorveVo.Core.Models;

public class WorkOrder
{
    public int WorkOrderId { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public int VehicleId { get; set; }
    public Vehicle Vehicle { get; set; } = null!;
    public int? AssignedTechnicianId { get; set; }
    public Staff? AssignedTechnician { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public WorkOrderStatus Status { get; set; }
    public string? Description { get; set; }
    public string? CustomerConcerns { get; set; }
    public string? TechnicianNotes { get; set; }
    public string? Notes { get; set; }
    public int? MileageIn { get; set; }
    public int? MileageOut { get; set; }
    public decimal TaxRate { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal PartsTotal { get; set; }
    public decimal LaborTotal { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public bool IsEstimate { get; set; }
    public bool CustomerApproved { get; set; }

    public Invoice? Invoice { get; set; }
    public ICollection<WorkOrderItem> WorkOrderItems { get; set; } = new List<WorkOrderItem>();
}
