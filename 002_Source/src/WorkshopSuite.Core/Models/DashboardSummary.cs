/*
 * Plain data carriers for a dashboard view with no logic of their own. One object holds the day
 * and period counts, an outstanding decimal amount and three lists. Each inventory alert is a
 * separate record in one of those lists. Whoever builds the summary must fill every value.
 */
using System.Collections.Generic;


namespace WorkshopSuite.Models;

public sealed class DashboardSummaryDto
{
    public int TodaysCheckins { get; set; }
    public int YesterdayCheckins { get; set; }
    public int LastSevenDaysCount { get; set; }
    public int PendingCheckins { get; set; }
    public int OpenNotifications { get; set; }
    public int ActiveCustomers { get; set; }
    public int ActiveWorkOrders { get; set; }
    public int TodayCompletedCount { get; set; }
    public int PendingApprovals { get; set; }
    public int OutstandingInvoices { get; set; }
    public decimal OutstandingAmount { get; set; }
    public int TotalActiveTechs { get; set; }
    public int TechsWithActiveWork { get; set; }
    /// <summary>
    /// The three lists start empty, not null, so a consumer can enumerate them even when nothing
    /// was added.
    /// </summary>
    public List<WorkOrderSummaryDto> JobBoard { get; set; } = new();
    public List<NotificationPreviewDto> Notifications { get; set; } = new();
    public List<InventoryAlertDto> InventoryAlerts { get; set; } = new();
}

public sealed class InventoryAlertDto
{
    public int PartId { get; set; }
    public string PartName { get; set; } = string.Empty;
    public int QuantityOnHand { get; set; }
    public int MinimumStockLevel { get; set; }
}
