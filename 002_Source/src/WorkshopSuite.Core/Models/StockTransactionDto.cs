/*
 * Flat record of one stock movement for a part, with its transaction type, quantity, unit cost and
 * date.
 */
using System;
using NorveVo.Core.Models;

namespace WorkshopSuite.Models;

public sealed class StockTransactionDto
{
    public int TransactionId { get; set; }
    public int PartId { get; set; }
    public TransactionType Type { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public DateTime TransactionDate { get; set; }
    /// <summary>
    /// The work order and staff ids are optional and may be null.
    /// </summary>
    public int? WorkOrderId { get; set; }
    public int? StaffId { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
}
