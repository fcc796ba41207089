using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Data;

/// <summary>Parts billed, part transfers and part locations, from the local database.</summary>
public static class Inventory
{
    /// <summary>
    /// Sale stock movements in the range: Unit is the selling price and Qty the quantity sold, WS the billed value, BF the cost,
    /// Gross their difference; each percentage is of the billed value (WS% of all that was billed).
    /// </summary>
    public static async Task<List<PartSoldRow>> GetPartsSoldAsync(DateTime from, DateTime to)
    {
        await using var db = new WorkshopDbContext();
        var start = from.Date;
        // The end is exclusive midnight after `to`, so the whole `to` day counts. From the 3rd to
        // the 5th means the 3rd at 00:00 up to the 6th at 00:00.
        var end = to.Date.AddDays(1);
        var sales = await db.StockTransactions.AsNoTracking()
            .Where(t => t.Type == TransactionType.Sale && t.TransactionDate >= start && t.TransactionDate < end)
            .OrderBy(t => t.TransactionDate)
            .ToListAsync();
        var parts = await db.InventoryParts.AsNoTracking().ToDictionaryAsync(p => p.PartId);
        // Sales whose part no longer exists are dropped.
        var rows = sales.Where(t => parts.ContainsKey(t.PartId)).Select(t =>
        {
            var part = parts[t.PartId];
            // Billed uses the part's current selling price, while cost uses the unit cost recorded
            // on the movement. Three units at 10.00 with a cost of 6.00 give WS 30, BF 18, Gross
            // 12, BFPct 60.0 and GrossPct 40.0.
            var billed = t.Quantity * part.SellingPrice;
            var cost = t.Quantity * t.UnitCost;
            return new PartSoldRow
            {
                Date = t.TransactionDate, Part = part.PartName, Sku = part.PartNumber, Unit = part.SellingPrice.ToString("F2"), Qty = t.Quantity,
                WS = billed, BF = cost, BFPct = Percent(cost, billed), Gross = billed - cost, GrossPct = Percent(billed - cost, billed), Type = "Parts"
            };
        }).ToList();

        var totalBilled = rows.Sum(r => r.WS);
        // WSPct needs the total of all rows, so it is filled in a second pass.
        rows.ForEach(r => r.WSPct = Percent(r.WS, totalBilled));
        return rows;
    }

    /// <summary>Part transfers to other shops: the workshop's data records none.</summary>
    public static Task<List<TransferRow>> GetTransfersAsync() => Task.FromResult(new List<TransferRow>());

    /// <summary>Active parts by location, optionally those whose location, number or name contains <paramref name="search"/>.</summary>
    public static async Task<List<LocationRow>> GetLocationsReportAsync(string? search)
    {
        await using var db = new WorkshopDbContext();
        // Filtering happens in memory after all active parts load, which allows the ordinal
        // case-insensitive match. A blank search keeps every part.
        return (await db.InventoryParts.AsNoTracking().Where(p => p.IsActive).ToListAsync())
            .Where(p => string.IsNullOrWhiteSpace(search) || new[] { p.Location, p.PartNumber, p.PartName }
                .Any(f => f != null && f.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .Select(p => new LocationRow
            {
                Location = string.IsNullOrWhiteSpace(p.Location) ? "(none)" : p.Location, PartNumber = p.PartNumber, PartName = p.PartName,
                QuantityOnHand = p.QuantityOnHand, StockValue = p.QuantityOnHand * p.CostPrice
            })
            .OrderBy(r => r.Location).ThenBy(r => r.PartNumber)
            .ToList();
    }

    /// <summary>
    /// A zero whole gives 0 instead of dividing by zero. The result is rounded to one decimal.
    /// </summary>
    private static decimal Percent(decimal part, decimal whole) => whole == 0 ? 0 : Math.Round(part / whole * 100, 1);
}

public sealed class PartSoldRow
{
    public DateTime? Date { get; set; }
    public string Part { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public int Qty { get; set; }
    public decimal WS { get; set; }
    public decimal WSPct { get; set; }
    public decimal BF { get; set; }
    public decimal BFPct { get; set; }
    public decimal Gross { get; set; }
    public decimal GrossPct { get; set; }
    public string Type { get; set; } = string.Empty;
}

public sealed class TransferRow
{
    public string Type { get; set; } = string.Empty;
    public DateTime? Date { get; set; }
    public string CaseNumber { get; set; } = string.Empty;
    public string Part { get; set; } = string.Empty;
    public int QtyCharged { get; set; }
    public decimal Wholesale { get; set; }
    public decimal BelowFloor { get; set; }
    public decimal Gross { get; set; }
}

public sealed class LocationRow
{
    public string Location { get; set; } = string.Empty;
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public int QuantityOnHand { get; set; }
    public decimal StockValue { get; set; }
}
