/*
 * Row types the reports fill and print: settable properties with no logic, whose strings start
 * empty rather than null. TopSellingPart extends the inventory part summary, so each of its rows
 * carries the part's own fields beside its sale figures; the other rows stand alone.
 */
using NorveVo.Core.Models;
using WorkshopSuite.Models;

namespace WorkshopSuite.Services.Reports;

/// <summary>A part with what it sold in the report's range (Sale stock transactions).</summary>
public sealed class TopSellingPart : InventoryPartSummaryDto
{
    public int QtySold { get; set; }
    public int TimesOrdered { get; set; }
    public decimal TotalIncVat { get; set; }
}

/// <summary>A part in stock that did not move in the report's range.</summary>
public sealed class DeadStockRow
{
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public int QuantityOnHand { get; set; }
    public decimal StockValue { get; set; }
    public DateTime? LastMovement { get; set; }
}

public sealed class StockActivityRow
{
    public DateTime TransactionDate { get; set; }
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    /// <summary>
    /// Typed by the core models' TransactionType, so each row keeps the kind of stock transaction
    /// it records.
    /// </summary>
    public TransactionType Type { get; set; }
    public int Quantity { get; set; }
    public decimal TotalValue { get; set; }
}

public sealed class ClientSpendRow
{
    public string ClientName { get; set; } = string.Empty;
    public decimal TotalValue { get; set; }
}

public sealed class TyreSaleRow
{
    public DateTime Date { get; set; }
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal TyreSalePrice { get; set; }
}
