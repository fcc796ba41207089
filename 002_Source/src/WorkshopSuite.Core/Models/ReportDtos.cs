/*
 * Result shapes for the reports: a dashboard snapshot of revenue and outstanding invoices, one row
 * per period for financial totals, one row per technician, the inventory total from the local web
 * server, and an empty appointment shape. LocalApiService fetches the technician rows and the
 * inventory total as JSON.
 */
namespace WorkshopSuite.Models;

public sealed class FinancialOverviewDto
{
    public decimal TodaysRevenue { get; set; }
    public decimal YesterdayRevenue { get; set; }
    public decimal MonthlyRevenue { get; set; }
    public decimal MonthlyParts { get; set; }
    public decimal MonthlyLabor { get; set; }
    public decimal LastMonthRevenue { get; set; }
    public int OutstandingInvoices { get; set; }
    public decimal OutstandingAmount { get; set; }
    public DateTime GeneratedAt { get; set; }
}

public sealed class FinancialReportRowDto
{
    /// <summary>
    /// A text label for the period, so rows can stand for days, months or any other span without a
    /// date type.
    /// </summary>
    public string Period { get; set; } = string.Empty;
    public int WorkOrderCount { get; set; }
    public decimal PartsRevenue { get; set; }
    public decimal LaborRevenue { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// A stored value that these classes never compute from TotalRevenue and WorkOrderCount.
    /// </summary>
    public decimal AvgTicket { get; set; }
}

public sealed class TechnicianReportRowDto
{
    public string TechnicianName { get; set; } = string.Empty;
    public int JobsCompleted { get; set; }
    public decimal LaborHours { get; set; }
    public decimal Revenue { get; set; }
    public decimal AvgTicket { get; set; }
}

/// <summary>The local web server's inventory total, as currency text.</summary>
public sealed class InventorySummaryDto
{
    /// <summary>
    /// Kept as preformatted text rather than a decimal, so it is shown as received and cannot be
    /// added up.
    /// </summary>
    public string TotalValue { get; set; } = string.Empty;
}

/// <summary>Appointments are not part of this workshop's data; the reports' store of them stays empty.</summary>
public sealed class AppointmentSummaryDto
{
}
