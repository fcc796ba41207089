/*
 * Builds an audit report of all stock movements from the local database. It reads every
 * transaction newest first, plus lookups from part id to label and from staff id to name. Two
 * local rules decide whether a movement is an issue, and the same rules feed the totals, the
 * per-user rows and the list of recent issues, so they always agree. All counting happens in
 * memory after the three reads. The context lives only for the call.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Data;

/// <summary>Audit of the stock movements: manual adjustments, zero-cost adjustments and large ones, per staff member.</summary>
public static class CountAudit
{
    /// <summary>An adjustment of this many units or more is a large discrepancy.</summary>
    public const int LargeAdjustment = 10;

    public static async Task<CountAuditReport> GetCountAuditReportAsync()
    {
        await using var db = new WorkshopDbContext();
        // Sorting newest first here is what makes the later Take(50) return the 50 most recent
        // issues.
        var transactions = await db.StockTransactions.AsNoTracking().OrderByDescending(t => t.TransactionDate).ToListAsync();
        // Part label is the part number and name joined by a space.
        var parts = await db.InventoryParts.AsNoTracking().ToDictionaryAsync(p => p.PartId, p => $"{p.PartNumber} {p.PartName}");
        var staff = await db.Staff.AsNoTracking().ToDictionaryAsync(s => s.StaffId, s => s.FullName);

        static bool IsManual(StockTransaction t) => t.Type == TransactionType.Adjustment;
        // Zero cost is tested first, so a zero-cost adjustment of 12 units is reported only as
        // "Adjustment at zero cost". It still counts once in NeedsAttention, yet it appears in
        // both ZeroPriceAdjustments and LargeDiscrepancies.
        static string? Issue(StockTransaction t) =>
            !IsManual(t) ? null
            : t.UnitCost == 0 ? "Adjustment at zero cost"
            : t.Quantity >= LargeAdjustment ? "Large adjustment"
            : null;
        // A null StaffId or an id with no staff row gives "Unknown", so all such movements fall
        // into one user row.
        string User(int? staffId) => staffId is int id && staff.TryGetValue(id, out var name) ? name : "Unknown";

        var issues = transactions.Where(t => Issue(t) != null).ToList();
        // TotalIn and TotalOut count transactions, not units, and adjustments fall in neither.
        // ManualPct cannot divide by zero because every group has at least one row. For example, 1
        // manual edit out of 3 records gives 33.3. A part missing from the lookup shows as "#"
        // followed by its id.
        return new CountAuditReport
        {
            TotalRecords = transactions.Count,
            TotalIn = transactions.Count(t => t.Type is TransactionType.Purchase or TransactionType.Return),
            TotalOut = transactions.Count(t => t.Type is TransactionType.Sale or TransactionType.Damaged),
            ManualEdits = transactions.Count(IsManual),
            ZeroPriceAdjustments = transactions.Count(t => IsManual(t) && t.UnitCost == 0),
            LargeDiscrepancies = transactions.Count(t => IsManual(t) && t.Quantity >= LargeAdjustment),
            NeedsAttention = issues.Count,
            UserBreakdown = transactions.GroupBy(t => User(t.StaffId)).Select(g => new UserAuditRow
            {
                User = g.Key, Records = g.Count(), ManualEdits = g.Count(IsManual),
                ManualPct = Math.Round(g.Count(IsManual) * 100m / g.Count(), 1), NeedsReview = g.Count(t => Issue(t) != null)
            }).OrderByDescending(u => u.NeedsReview).ToList(),
            RecentIssues = issues.Take(50).Select(t => new AuditIssueRow
            {
                Date = t.TransactionDate, Part = parts.GetValueOrDefault(t.PartId, $"#{t.PartId}"), Quantity = t.Quantity,
                UnitCost = t.UnitCost, User = User(t.StaffId), Reason = Issue(t)!, Notes = t.Notes
            }).ToList()
        };
    }
}

/// <summary>
/// Result of the count audit, filled only by GetCountAuditReportAsync.
/// </summary>
public sealed class CountAuditReport
{
    public int TotalRecords { get; set; }
    public int TotalIn { get; set; }
    public int TotalOut { get; set; }
    public int ManualEdits { get; set; }
    public int ZeroPriceAdjustments { get; set; }
    public int LargeDiscrepancies { get; set; }
    public int NeedsAttention { get; set; }
    public List<UserAuditRow> UserBreakdown { get; set; } = new();
    public List<AuditIssueRow> RecentIssues { get; set; } = new();
}

public sealed class UserAuditRow
{
    public string User { get; set; } = string.Empty;
    public int Records { get; set; }
    public int ManualEdits { get; set; }
    public decimal ManualPct { get; set; }
    public int NeedsReview { get; set; }
}

public sealed class AuditIssueRow
{
    public DateTime Date { get; set; }
    public string Part { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public string User { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string? Notes { get; set; }
}
