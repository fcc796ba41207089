/*
 * Builds the "highest value parts" inventory report by ranking parts on quantity on hand times
 * cost price and keeping the top 50. In cloud API mode it fetches the tenant's inventory and ranks
 * it in memory, otherwise it queries the local database. Both paths fill the grid with
 * display-ready rows and write the combined value of those 50 parts into the summary text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using WorkshopSuite.Services.Reports;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private async Task LoadHighValueReport(WorkshopDbContext context)
        {
            if (CloudModeHelper.IsCloudApiMode())
            {
                // The whole inventory is fetched and then ranked client-side.
                var inventory = await _tenantApiClient.GetInventoryAsync();
                // Rows carry preformatted strings, so the grid shows current-culture currency
                // text. The margin is (selling − cost) / cost × 100: selling 15 and cost 10 gives
                // "Margin: 50.0%", while a cost of zero or less gives "Margin: N/A" and avoids
                // dividing by zero.
                var reportData = inventory
                    .OrderByDescending(p => p.QuantityOnHand * p.CostPrice)
                    .Take(50)
                    .Select(p => new
                    {
                        p.PartNumber,
                        Description = p.PartName,
                        Category = p.Category.ToString(),
                        p.QuantityOnHand,
                        p.MinimumStockLevel,
                        UnitCost = p.CostPrice.ToString("C"),
                        TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                        Status = p.CostPrice > 0
                            ? $"Margin: {((p.SellingPrice - p.CostPrice) / p.CostPrice * 100):F1}%"
                            : "Margin: N/A"
                    })
                    .ToList<object>();

                InventoryReportGrid.ItemsSource = reportData;

                // This repeats the same ordering and Take(50), so the total covers exactly the
                // rows ranked for the grid.
                var combinedValue = inventory
                    .OrderByDescending(p => p.QuantityOnHand * p.CostPrice)
                    .Take(50)
                    .Sum(p => p.QuantityOnHand * p.CostPrice);
                InventorySummaryText.Text = $"Top 50 Highest Value Items | Combined Value: {combinedValue:C}";
                // Returning here keeps the local database path from also running.
                return;
            }

            // This is the same projection as the cloud path, run against the database with change
            // tracking off because the rows are only displayed.
            var localReportData = await context.InventoryParts
                .AsNoTracking()
                .OrderByDescending(p => p.QuantityOnHand * p.CostPrice)
                .Take(50)
                .Select(p => new
                {
                    p.PartNumber,
                    Description = p.PartName,
                    Category = p.Category.ToString(),
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    UnitCost = p.CostPrice.ToString("C"),
                    TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                    Status = p.CostPrice > 0 
                        ? $"Margin: {((p.SellingPrice - p.CostPrice) / p.CostPrice * 100):F1}%" 
                        : "Margin: N/A"
                })
                .Cast<object>()
                .ToListAsync();

            InventoryReportGrid.ItemsSource = localReportData;
            
            // This is a second query that sums the top 50 values on the database side rather than
            // from the formatted rows.
            var localCombinedValue = await context.InventoryParts
                .OrderByDescending(p => p.QuantityOnHand * p.CostPrice)
                .Take(50)
                .SumAsync(p => p.QuantityOnHand * p.CostPrice);
            InventorySummaryText.Text = $"Top 50 Highest Value Items | Combined Value: {localCombinedValue:C}";
        }
    }
}
