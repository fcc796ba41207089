/*
 * Fills the reports window with figures fetched from the local API: technician performance,
 * overall totals, inventory value, low-stock parts, the ten highest-value parts and per-category
 * stock summaries. InitializeLocalApiOverview builds the UI, shows the server address and starts
 * LoadReportsAsync without awaiting it. If the load fails at any point, the status text is
 * replaced with the error message. LoadReportsAsync awaits its three requests one after another
 * and fills grids as each result arrives, so a later failing request leaves the earlier grids
 * populated.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private void InitializeLocalApiOverview()
        {
            InitializeComponent();
            StatusText.Text = $"Connected to: {LocalApiService.ServerAddress}";
            // The continuation runs only when loading faults. It is scheduled on the UI
            // synchronization context captured here, so the status text is set from the thread
            // that owns it.
            _ = LoadReportsAsync().ContinueWith(t => StatusText.Text = $"Unable to load the overview: {t.Exception!.GetBaseException().Message}",
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async System.Threading.Tasks.Task LoadReportsAsync()
        {
            var tech = await LocalApiService.GetTechnicianReportAsync();
            // Efficiency is jobs per eight labor hours: 24 jobs over 12 hours gives 24 / 12 * 8 =
            // 16.0%. Zero hours shows N/A instead of dividing.
            TechGrid.ItemsSource = tech.Select(t => new {
                t.TechnicianName,
                t.JobsCompleted,
                LaborHours = $"{t.LaborHours:F1} hrs",
                Revenue = t.Revenue.ToString("C"),
                AvgTicket = t.AvgTicket.ToString("C"),
                Efficiency = t.LaborHours > 0 ? $"{(t.JobsCompleted / t.LaborHours * 8):F1}%" : "N/A"
            });

            decimal totalRevenue = tech.Sum(t => t.Revenue);
            int totalJobs = tech.Sum(t => t.JobsCompleted);
            TotalRevenueText.Text = totalRevenue.ToString("C");
            TotalJobsText.Text = totalJobs.ToString();
            // With no jobs, the average falls back to a fixed string rather than dividing by zero.
            AvgJobValueText.Text = totalJobs > 0 ? (totalRevenue / totalJobs).ToString("C") : "$0.00";
            TechCountText.Text = $"{tech.Count} technicians";

            var inventory = await LocalApiService.GetInventorySummaryAsync();
            // The parsed value is shown again using the current culture's currency format.
            decimal inventoryValue = decimal.Parse(inventory.TotalValue, NumberStyles.Currency, CultureInfo.GetCultureInfo("en-US")); // the server's format
            InventoryValueText.Text = inventoryValue.ToString("C");

            var parts = await LocalApiService.GetPartsAsync();

            // A part counts when its stock is at or below its minimum, so quantity 5 with minimum
            // 5 is LOW STOCK and quantity 0 is OUT OF STOCK. The lowest quantities come first.
            var lowOutGrid = parts.Where(p => p.QuantityOnHand <= p.MinimumStockLevel)
                .OrderBy(p => p.QuantityOnHand)
                .Select(p => new
                {
                    PartNumber = p.PartNumber,
                    PartName = p.PartName,
                    Category = p.Category.ToString(),
                    QuantityOnHand = p.QuantityOnHand,
                    MinimumStockLevel = p.MinimumStockLevel,
                    CostPrice = p.CostPrice.ToString("C"),
                    TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                    Status = p.QuantityOnHand == 0 ? "OUT OF STOCK" : "LOW STOCK"
                }).ToList();
            LowStockGrid.ItemsSource = lowOutGrid;
            LowStockCountText.Text = $"{lowOutGrid.Count} items";

            // The list is materialized as dynamic so the later queries can read the anonymous
            // members. Its money fields are already formatted strings at this point.
            var reports = parts.OrderBy(p => p.Category)
                .ThenBy(p => p.PartNumber)
                .Select(p => new
                {
                    PartNumber = p.PartNumber,
                    PartName = p.PartName,
                    Category = p.Category.ToString(),
                    QuantityOnHand = p.QuantityOnHand,
                    MinimumStockLevel = p.MinimumStockLevel,
                    CostPrice = p.CostPrice.ToString("C"),
                    TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                    Status = "Active"
                }).ToList<dynamic>();

            // Parts are ranked by quantity times cost, with the cost parsed back from its currency
            // string using the current culture, and at most ten are kept.
            var topValuable = reports.OrderByDescending(p => p.QuantityOnHand * decimal.Parse(p.CostPrice, NumberStyles.Currency)).Take(10);
            TopValueGrid.ItemsSource = topValuable;

            // Category totals sum each part's formatted TotalValue parsed back to decimal. The
            // per-unit average divides that sum by total units, so $50.00 across 20 units gives
            // $2.50, and categories with no units show $0.00.
            var catSummary = reports.GroupBy(p => p.Category)
                .Select(g => new
                {
                    CategoryName = g.Key,
                    ItemCount = g.Count(),
                    TotalUnits = g.Sum(p => p.QuantityOnHand),
                    TotalValue = g.Sum(p => (decimal)decimal.Parse(p.TotalValue.ToString(), NumberStyles.Currency)).ToString("C"),
                    AvgValuePerUnit = g.Sum(p => p.QuantityOnHand) > 0 ?
                        (g.Sum(p => (decimal)decimal.Parse(p.TotalValue.ToString(), NumberStyles.Currency)) / g.Sum(p => p.QuantityOnHand)).ToString("C") : "$0.00"
                }).ToList();

            CategorySummaryGrid.ItemsSource = catSummary;
            CategoryCountText.Text = $"{catSummary.Count} categories";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
