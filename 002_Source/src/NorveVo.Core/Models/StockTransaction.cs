/*
 * Stock movement of a part. WorkOrderId and StaffId are plain numbers with no navigation; the
 * count audit turns StaffId into a name itself.
 */
using System.ComponentModel.DataAnnotations;

namespace NorveVo.Core.Models;

public class StockTransaction
{
    [Key]
    public int TransactionId { get; set; }
    public int PartId { get; set; }
    public TransactionType Type { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public DateTime TransactionDate { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
    public int? WorkOrderId { get; set; }
    public int? StaffId { get; set; }
}
