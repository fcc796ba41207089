/*
 * Invoice line whose total is worked out in memory, not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NorveVo.Core.Models;

public class InvoiceItem
{
    public int InvoiceItemId { get; set; }
    public int InvoiceId { get; set; }
    public InvoiceItemType ItemType { get; set; }
    public string Description { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }

    /// <summary>
    /// Discount is an amount, not a rate: 3 × 20 − 5 gives 55.
    /// </summary>
    [NotMapped]
    public decimal LineTotal => Quantity * UnitPrice - Discount;
}
