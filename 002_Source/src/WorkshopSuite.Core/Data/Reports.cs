using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Data;

/// <summary>The financial, parts-usage and VIN tabs of the reports window, from the local database.</summary>
public static class Reports
{
    public static async Task<FinancialReport> GetFinancialReportAsync(DateTime? from, DateTime? to)
    {
        await using var db = new WorkshopDbContext();
        // With no arguments the range covers today and the 30 days before it. The end is exclusive
        // midnight after the last day.
        var start = (from ?? DateTime.Today.AddDays(-30)).Date;
        var end = (to ?? DateTime.Today).Date.AddDays(1);
        var invoices = await db.Invoices.AsNoTracking()
            .Include(i => i.Customer).Include(i => i.InvoiceItems)
            .Include(i => i.WorkOrder).ThenInclude(w => w.AssignedTechnician)
            .Include(i => i.WorkOrder).ThenInclude(w => w.WorkOrderItems)
            .Where(i => i.Status != InvoiceStatus.Cancelled && i.InvoiceDate >= start && i.InvoiceDate < end)
            .OrderBy(i => i.InvoiceDate)
            .ToListAsync();
        var workOrderIds = invoices.Select(i => i.WorkOrderId).ToList();
        // The id list becomes a SQL IN clause. Part cost is summed per work order from its sale
        // movements at their recorded unit cost.
        var partCosts = (await db.StockTransactions.AsNoTracking()
                .Where(t => t.Type == TransactionType.Sale && t.WorkOrderId != null && workOrderIds.Contains(t.WorkOrderId.Value))
                .ToListAsync())
            .GroupBy(t => t.WorkOrderId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Quantity * t.UnitCost));

        decimal Lines(Invoice invoice, InvoiceItemType type) => invoice.InvoiceItems.Where(x => x.ItemType == type).Sum(x => x.LineTotal);

        var partsRev = invoices.Select(i =>
        {
            var partsOnly = Lines(i, InvoiceItemType.Part);
            // A work order with no sale movements has cost 0.
            var cost = partCosts.GetValueOrDefault(i.WorkOrderId);
            return new PartsRev
            {
                PartType = "Shop", InvoiceNum = i.InvoiceNumber, Customer = i.Customer.FullName,
                Tech = i.WorkOrder.AssignedTechnician?.FullName ?? string.Empty, Items = i.InvoiceItems.Count,
                PartsOnly = partsOnly, FeesOnly = Lines(i, InvoiceItemType.Fee), Others = Lines(i, InvoiceItemType.Discount),
                Total = i.TotalAmount, Cost = cost, Gross = partsOnly - cost
            };
        }).ToList();

        var laborRev = invoices.Where(i => i.InvoiceItems.Any(x => x.ItemType == InvoiceItemType.Labor)).Select(i => new LaborRev
        {
            InvoiceNum = i.InvoiceNumber, Hours = i.InvoiceItems.Where(x => x.ItemType == InvoiceItemType.Labor).Sum(x => x.Quantity),
            Amount = Lines(i, InvoiceItemType.Labor), Date = i.InvoiceDate, Customer = i.Customer.FullName
        }).ToList();

        // Invoices without a technician are left out. Grouping is by StaffId, and the number and
        // name come from the group's first invoice.
        var laborParams = invoices.Where(i => i.WorkOrder.AssignedTechnician != null)
            .GroupBy(i => i.WorkOrder.AssignedTechnician!.StaffId)
            .Select(g =>
            {
                var technician = g.First().WorkOrder.AssignedTechnician!;
                // Productive hours come from the work order's labor items, using LaborHours when
                // set and Quantity otherwise. Invoiced hours come from the invoice's labor lines.
                var productive = g.SelectMany(i => i.WorkOrder.WorkOrderItems).Where(x => x.ItemType == ItemType.Labor).Sum(x => x.LaborHours ?? x.Quantity);
                var invoiced = g.SelectMany(i => i.InvoiceItems).Where(x => x.ItemType == InvoiceItemType.Labor).Sum(x => x.Quantity);
                return new LaborParam
                {
                    TechNum = technician.StaffNumber, TechName = technician.FullName, ProductiveHours = productive, InvoiceHours = invoiced,
                    TotalHours = invoiced, Variance = invoiced - productive, Efficiency = productive == 0 ? 0 : invoiced / productive,
                    RevenueAmount = g.Sum(i => i.TotalAmount), InvoicesCount = g.Count(), JobsCount = g.Select(i => i.WorkOrderId).Distinct().Count()
                };
            })
            .OrderByDescending(p => p.RevenueAmount)
            .ToList();

        var totalCost = partsRev.Sum(p => p.Cost);
        // These are parts only, not labor or fees. GrossPct is a fraction: parts 1000 with cost
        // 600 gives 0.4.
        var partsTotal = partsRev.Sum(p => p.PartsOnly);
        return new FinancialReport
        {
            // Reports are opened by the owner only (MainWindow), so costs and gross are shown
            ShowAll = true,
            PartsRev = partsRev, LaborRev = laborRev, LaborParams = laborParams,
            TotalCost = totalCost, GrossProfit = partsTotal - totalCost, GrossPct = partsTotal == 0 ? 0 : (partsTotal - totalCost) / partsTotal
        };
    }

    /// <summary>Stock moved in and out per part over the last <paramref name="days"/> days.</summary>
    public static async Task<List<UsageRow>> GetUsageReportAsync(int days)
    {
        await using var db = new WorkshopDbContext();
        // The window starts at midnight `days` days ago, so 0 covers today only.
        var since = DateTime.Today.AddDays(-days);
        var transactions = await db.StockTransactions.AsNoTracking().Where(t => t.TransactionDate >= since).ToListAsync();
        var parts = await db.InventoryParts.AsNoTracking().ToDictionaryAsync(p => p.PartId);
        return transactions.Where(t => parts.ContainsKey(t.PartId)).GroupBy(t => t.PartId).Select(g =>
        {
            // Purchase and Return count as in, and every other type counts as out. Ten purchased
            // and four sold give in 10, out 4, net 6.
            var quantityIn = g.Where(t => t.Type is TransactionType.Purchase or TransactionType.Return).Sum(t => t.Quantity);
            var quantityOut = g.Sum(t => t.Quantity) - quantityIn;
            return new UsageRow
            {
                PartNumber = parts[g.Key].PartNumber, PartName = parts[g.Key].PartName, QuantityIn = quantityIn, QuantityOut = quantityOut,
                Net = quantityIn - quantityOut, OnHand = parts[g.Key].QuantityOnHand, LastMovement = g.Max(t => t.TransactionDate)
            };
        }).OrderByDescending(r => r.QuantityOut).ToList();
    }

    /// <summary>Vehicles by VIN with their work orders.</summary>
    public static async Task<List<VinRow>> GetVinReportAsync()
    {
        await using var db = new WorkshopDbContext();
        // The filtered Include keeps cancelled work orders out of the count, the total spent and
        // the last visit.
        return (await db.Vehicles.AsNoTracking().Include(v => v.Customer).Include(v => v.WorkOrders.Where(w => w.Status != WorkOrderStatus.Cancelled)).ToListAsync())
            .Select(v => new VinRow
            {
                Vin = v.VIN, Vehicle = $"{v.Year} {v.Make} {v.Model}", Plate = v.LicensePlate, Customer = v.Customer.FullName,
                WorkOrders = v.WorkOrders.Count, TotalSpent = v.WorkOrders.Sum(w => w.TotalAmount),
                LastVisit = v.WorkOrders.Max(w => (DateTime?)w.CreatedDate)
            })
            .OrderByDescending(r => r.LastVisit)
            .ToList();
    }
}

public sealed class FinancialReport
{
    public bool ShowAll { get; set; }
    public List<PartsRev> PartsRev { get; set; } = new();
    public List<LaborRev> LaborRev { get; set; } = new();
    public List<LaborParam> LaborParams { get; set; } = new();
    public decimal TotalCost { get; set; }
    public decimal GrossProfit { get; set; }
    /// <summary>
    /// This is a fraction of parts revenue, not a percentage.
    /// </summary>
    public decimal GrossPct { get; set; }
}

/// <summary>An invoice's parts, fees and other lines; the workshop's data has no insurance jobs.</summary>
public sealed class PartsRev
{
    public string PartType { get; set; } = string.Empty;
    public string InvoiceNum { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public string Insurance { get; set; } = string.Empty;
    public string Tech { get; set; } = string.Empty;
    public int Items { get; set; }
    public decimal PartsOnly { get; set; }
    public decimal FeesOnly { get; set; }
    public decimal Others { get; set; }
    public decimal Total { get; set; }
    public decimal Cost { get; set; }
    public decimal Gross { get; set; }
}

public sealed class LaborRev
{
    public string InvoiceNum { get; set; } = string.Empty;
    public string Insurance { get; set; } = string.Empty;
    public decimal Hours { get; set; }
    public decimal Amount { get; set; }
    public DateTime Date { get; set; }
    public string Customer { get; set; } = string.Empty;
}

/// <summary>A technician's hours and revenue; the workshop's data records no clock-in or tag times.</summary>
public sealed class LaborParam
{
    public string TechNum { get; set; } = string.Empty;
    public string TechName { get; set; } = string.Empty;
    /// <summary>
    /// These stay null because the financial report never sets them.
    /// </summary>
    public int? ClockedInMinutes { get; set; }
    public int? TagTimeMinutes { get; set; }
    public decimal ProductiveHours { get; set; }
    public decimal InvoiceHours { get; set; }
    public decimal TotalHours { get; set; }
    public decimal Variance { get; set; }
    public decimal Efficiency { get; set; }
    public decimal RevenueAmount { get; set; }
    public int InvoicesCount { get; set; }
    public int JobsCount { get; set; }
}

public sealed class UsageRow
{
    public string PartNumber { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public int QuantityIn { get; set; }
    public int QuantityOut { get; set; }
    public int Net { get; set; }
    public int OnHand { get; set; }
    public DateTime LastMovement { get; set; }
}

public sealed class VinRow
{
    public string Vin { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
    public string Plate { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public int WorkOrders { get; set; }
    public decimal TotalSpent { get; set; }
    public DateTime? LastVisit { get; set; }
}
