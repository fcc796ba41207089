/*
 * Fills two report panels of the reports window: a financial summary of completed work orders in a
 * chosen date range, and an inventory report picked from a combo box. The financial handler checks
 * the dates and then loads completed orders. In cloud mode it uses the tenant API client;
 * otherwise it queries the local database. It then loads each order's items to split parts and
 * labor revenue, keeping per-order totals in dictionaries keyed by work order id for the monthly
 * grouping. The inventory handler opens one database context and passes it to the loader matching
 * the selected item's text.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Services;
using WorkshopSuite.Models;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private async void GenerateFinancialReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!FinancialFromDate.SelectedDate.HasValue || !FinancialToDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("Please select both start and end dates.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var fromDate = FinancialFromDate.SelectedDate.Value;
                // The end bound becomes exclusive: picking the 1st to the 31st gives a toDate of
                // the next month's 1st, so anything completed during the 31st still passes the <
                // test.
                var toDate = FinancialToDate.SelectedDate.Value.AddDays(1); // Include the end date
                
                // Because toDate is the end date plus one day, equal start and end dates pass as a
                // one-day range; only a start after the end is rejected.
                if (fromDate >= toDate)
                {
                    MessageBox.Show("Start date must be before end date.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                List<WorkOrderSummaryDto> completedWorkOrders;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var allWo = await _tenantApiClient.SearchWorkOrdersAsync(null, "Completed", int.MaxValue); // all of them: the range is filtered below
                    // A null CompletedDate fails both comparisons, so every remaining order has a
                    // completion date, which the monthly grouping's CompletedDate!.Value relies
                    // on.
                    completedWorkOrders = allWo
                        .Where(w => w.CompletedDate >= fromDate && w.CompletedDate < toDate)
                        .ToList();
                }
                else
                {
                    using var db = new WorkshopDbContext();
                    // Projects into the same DTO shape the cloud path returns, so everything below
                    // treats both sources alike; AsNoTracking fits this read-only query.
                    completedWorkOrders = await db.WorkOrders
                        .AsNoTracking()
                        .Where(w => w.CompletedDate >= fromDate && w.CompletedDate < toDate &&
                                   w.Status == WorkOrderStatus.Completed)
                        .Select(w => new WorkOrderSummaryDto
                        {
                            WorkOrderId = w.WorkOrderId,
                            WorkOrderNumber = w.WorkOrderNumber,
                            CreatedDate = w.CreatedDate,
                            CompletedDate = w.CompletedDate,
                            Status = w.Status.ToString(),
                            CustomerName = w.Customer.FullName,
                            Vehicle = w.Vehicle.DisplayName,
                            TotalAmount = w.TotalAmount
                        })
                        .ToListAsync();
                }

                // Returning here also keeps the Average calls below off an empty sequence, which
                // would throw.
                if (completedWorkOrders.Count == 0)
                {
                    MessageBox.Show("No completed work orders found for the selected date range.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Calculate parts and labor totals for each work order
                var partsTotals = new Dictionary<int, decimal>();
                var laborTotals = new Dictionary<int, decimal>();
                decimal totalPartsRevenue = 0;
                decimal totalLaborRevenue = 0;

                // Makes one API call or one database query per order to get its item lines.
                foreach (var summary in completedWorkOrders)
                {
                    decimal partsTotal;
                    decimal laborTotal;
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        var detail = await _tenantApiClient.GetWorkOrderAsync(summary.WorkOrderId);
                        // Cloud totals are sums of item Total values, split by item type.
                        partsTotal = detail.Items
                            .Where(i => IsItemType(i.ItemType, ItemType.Part))
                            .Sum(i => i.Total);
                        laborTotal = detail.Items
                            .Where(i => IsItemType(i.ItemType, ItemType.Labor))
                            .Sum(i => i.Total);
                    }
                    else
                    {
                        // A fresh context per iteration, disposed when the iteration ends.
                        using var db = new WorkshopDbContext();
                        var wo = await db.WorkOrders
                            .Include(w => w.WorkOrderItems)
                            .FirstOrDefaultAsync(w => w.WorkOrderId == summary.WorkOrderId);
                        // An order the second query no longer finds adds nothing to the revenue
                        // totals.
                        if (wo == null) continue;
                        partsTotal = wo.PartsTotal;
                        laborTotal = wo.LaborTotal;
                    }
                    
                    partsTotals[summary.WorkOrderId] = partsTotal;
                    laborTotals[summary.WorkOrderId] = laborTotal;
                    totalPartsRevenue += partsTotal;
                    totalLaborRevenue += laborTotal;
                }

                // Calculate summary statistics
                var totalRevenue = completedWorkOrders.Sum(w => w.TotalAmount);
                // With orders totalling 100, 200 and 300, totalRevenue is 600 and avgTicket is
                // 200.
                var avgTicket = completedWorkOrders.Average(w => w.TotalAmount);

                // Update summary KPIs
                FinTotalRevenueText.Text = totalRevenue.ToString("C");
                // The zero check avoids dividing by zero; parts of 150 out of 600 gives 0.25 ×
                // 100, shown as "25.0%".
                FinPartsRevenueText.Text = $"{totalPartsRevenue:C} ({(totalRevenue == 0 ? 0 : totalPartsRevenue / totalRevenue) * 100:F1}%)";
                FinLaborRevenueText.Text = $"{totalLaborRevenue:C} ({(totalRevenue == 0 ? 0 : totalLaborRevenue / totalRevenue) * 100:F1}%)";
                FinAvgTicketText.Text = avgTicket.ToString("C");

                // Group by month for detailed breakdown
                var monthlyData = completedWorkOrders
                    .GroupBy(w => new { w.CompletedDate!.Value.Year, w.CompletedDate.Value.Month })
                    .Select(g => new
                    {
                        Period = $"{g.Key.Year}-{g.Key.Month:00}",
                        WorkOrderCount = g.Count(),
                        TotalRevenue = g.Sum(w => w.TotalAmount).ToString("C"),
                        PartsRevenue = g.Sum(w => partsTotals[w.WorkOrderId]).ToString("C"),
                        LaborRevenue = g.Sum(w => laborTotals[w.WorkOrderId]).ToString("C"),
                        AvgTicket = g.Average(w => w.TotalAmount).ToString("C")
                    })
                    .OrderBy(x => x.Period)
                    .ToList();

                // Periods are year plus two-digit month, so the string OrderBy sorts
                // chronologically ("-09" before "-10"); all money is formatted with the current
                // culture's currency format.
                FinancialReportGrid.ItemsSource = monthlyData;
            }
            catch (Exception ex)
            {
                // This is an async void handler, so exceptions from the API, the database or the
                // dictionary lookups must be caught here to show as a message rather than escape
                // the handler.
                MessageBox.Show($"Error generating financial report:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void GenerateInventoryReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing selected, SelectedItem is null and the report falls back to low
                // stock; a selected item that is not a ComboBoxItem makes the cast throw, which
                // the catch reports.
                var reportType = ((ComboBoxItem)InventoryReportTypeBox.SelectedItem)?.Content?.ToString() ?? "Low Stock Items";

                // One context serves whichever loader runs and is disposed after that loader's
                // await completes.
                using var db = new WorkshopDbContext();
                // Placing default mid-switch changes nothing in C#; any text not listed, including
                // "Low Stock Items", goes to the low stock loader.
                switch (reportType)
                {
                    case "All Parts Overview":
                        await LoadAllPartsReport(db);
                        break;
                    default:
                        await LoadLowStockReport(db);
                        break;
                    case "High Value Items":
                        await LoadHighValueReport(db);
                        break;
                    case "Fast Moving Parts":
                        await LoadFastMovingReport(db);
                        break;
                    case "Slow Moving Parts":
                        await LoadSlowMovingReport(db);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating inventory report:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
