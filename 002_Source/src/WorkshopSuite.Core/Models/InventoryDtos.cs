/*
 * Data shapes for parts stock: a list row, a detail record, the input for creating or editing a
 * part, and a request to move stock. The detail record inherits the list row and adds a
 * description, a supplier part number and an active flag. Because of that inheritance,
 * DtoMapping.Part<T> can fill either read shape with one set of assignments.
 */
using NorveVo.Core.Models;

namespace WorkshopSuite.Models;

public class InventoryPartSummaryDto
{
    public int PartId { get; set; }
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public PartCategory Category { get; set; }
    public int QuantityOnHand { get; set; }
    public int MinimumStockLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SellingPrice { get; set; }
    public string? Location { get; set; }
    public string? Supplier { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? LastRestocked { get; set; }
}

public sealed class InventoryPartDetailDto : InventoryPartSummaryDto
{
    public string? Description { get; set; }
    public string? SupplierPartNumber { get; set; }
    public bool IsActive { get; set; }
}

public sealed class InventoryPartUpsertDto
{
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public PartCategory Category { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SellingPrice { get; set; }
    public int QuantityOnHand { get; set; }
    public int MinimumStockLevel { get; set; }
    public int ReorderQuantity { get; set; }
    public string? Location { get; set; }
    public string? Supplier { get; set; }
    public string? SupplierPartNumber { get; set; }
}

/// <summary>
/// Describes a single stock movement and carries no running total. The movement's kind comes from
/// the TransactionType enum.
/// </summary>
public sealed class StockAdjustmentRequest
{
    public TransactionType Type { get; set; }
    /// <summary>
    /// A count of units, kept separate from UnitCost, which is the money value of one unit in this
    /// movement.
    /// </summary>
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
}
