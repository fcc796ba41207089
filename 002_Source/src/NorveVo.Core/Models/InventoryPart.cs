/*
 * Stock item with prices, quantities, reorder settings and supplier details. The database keeps
 * PartNumber unique. IsActive defaults to true and CreatedDate to the time the object is built.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorveVo.Core.Models;

public class InventoryPart
{
    [Key]
    public int PartId { get; set; }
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
    public bool IsActive { get; set; } = true;
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public DateTime? LastRestocked { get; set; }

    /// <summary>
    /// Reaching the minimum counts as low: with 5 on hand and a minimum of 5 it is true, and with a
    /// minimum of 0 it is true only at 0 or below.
    /// </summary>
    [NotMapped]
    public bool IsLowStock => QuantityOnHand <= MinimumStockLevel;
}
