/*
 * Work order line. Unlike InvoiceItem.LineTotal, Total is a stored value, and the labour fields
 * are null for lines that are not labour.
 */
namespace NorveVo.Core.Models;

public class WorkOrderItem
{
    public int WorkOrderItemId { get; set; }
    public int WorkOrderId { get; set; }
    public WorkOrder? WorkOrder { get; set; }
    public ItemType ItemType { get; set; }
    public string Description { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public decimal Discount { get; set; }
    public decimal? LaborHours { get; set; }
    public decimal? LaborRate { get; set; }
}
