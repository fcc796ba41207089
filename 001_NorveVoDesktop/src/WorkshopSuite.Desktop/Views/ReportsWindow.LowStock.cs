/*
 * Builds the low-stock inventory report for the reports window, either from the tenant API client
 * in cloud mode or from the local database through EF Core. Both paths produce the same display
 * rows, which are bound to the inventory grid. A total value is then computed and shown in the
 * summary text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// The context parameter is only queried when cloud API mode is off.
        /// </summary>
        private async Task LoadLowStockReport(WorkshopDbContext context)
        {
            // In cloud (API) mode, use the API client instead of local EF Core queries
            List<object> lowStock;

            if (CloudModeHelper.IsCloudApiMode())
            {
                var parts = await _tenantApiClient.GetInventoryAsync();
                // Fetches every part and filters in memory. A part holding exactly its minimum
                // still counts as low, and zero on hand is marked OUT OF STOCK. For example, 3 on
                // hand with a minimum of 5 and a cost of 2.50 gives a total value of 7.50 and LOW
                // STOCK.
                var apiLowStock = parts.Where(p => p.QuantityOnHand <= p.MinimumStockLevel)
                    .OrderBy(p => p.QuantityOnHand)
                    .Select(p => new
                    {
                        p.PartNumber,
                        Description = p.PartName,
                        Category = p.Category.ToString(),
                        p.QuantityOnHand,
                        p.MinimumStockLevel,
                        UnitCost = p.CostPrice.ToString("C"),
                        TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                        Status = p.QuantityOnHand == 0 ? "OUT OF STOCK" : "LOW STOCK"
                    })
                    .Cast<object>()
                    .ToList();

                lowStock = apiLowStock;
            }
            else
            {
                // Rows are read only for display, so change tracking is skipped.
                lowStock = await context.InventoryParts.AsNoTracking()
                    .Where(p => p.QuantityOnHand <= p.MinimumStockLevel)
                    .OrderBy(p => p.QuantityOnHand)
                    .Select(p => new
                    {
                        p.PartNumber,
                        Description = p.PartName,
                        Category = p.Category.ToString(),
                        p.QuantityOnHand,
                        p.MinimumStockLevel,
                        UnitCost = p.CostPrice.ToString("C"),
                        TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                        Status = p.QuantityOnHand == 0 ? "OUT OF STOCK" : "LOW STOCK"
                    })
                    .Cast<object>()
                    .ToListAsync<object>();
            }

            InventoryReportGrid.ItemsSource = lowStock;

            decimal totalValue;
            if (CloudModeHelper.IsCloudApiMode())
            {
                // Recovers each amount by parsing the currency string, which was formatted in the
                // current culture. The sum therefore uses the rounded displayed values.
                totalValue = lowStock.Sum(p =>
                    (decimal)decimal.Parse(((dynamic)p).TotalValue.ToString(), NumberStyles.Currency)
                );
            }
            else
            {
                // Runs the same filter again as a separate database query and sums the unrounded
                // products.
                totalValue = await context.InventoryParts
                    .Where(p => p.QuantityOnHand <= p.MinimumStockLevel)
                    .SumAsync(p => p.QuantityOnHand * p.CostPrice);
            }
            InventorySummaryText.Text = $"{lowStock.Count} Low Stock Items | Total Value: {totalValue:C} | Action Required";
        }
    }
}
