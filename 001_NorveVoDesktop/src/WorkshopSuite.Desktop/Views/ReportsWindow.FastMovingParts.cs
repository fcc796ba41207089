/*
 * Builds the fast-moving parts report, which lists parts sold in the last 30 days ranked by units
 * sold and capped at 50, and binds it to InventoryReportGrid with a count in InventorySummaryText.
 * In cloud API mode, inventory and each part's stock history come from _tenantApiClient and are
 * totalled in memory. Otherwise, one EF Core query against the context does the totalling,
 * filtering and ranking in the database. Both paths produce the same row shape, so the grid
 * columns match.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Services;
using WorkshopSuite.Models;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private async Task LoadFastMovingReport(WorkshopDbContext context)
        {
            // The cutoff is midnight 30 days back, so the window covers those 30 days plus today
            // so far.
            var thirtyDaysAgo = DateTime.Today.AddDays(-30);

            if (CloudModeHelper.IsCloudApiMode())
            {
                var inv = await _tenantApiClient.GetInventoryAsync();
                var rows = new System.Collections.Generic.List<dynamic>();
                foreach (var p in inv)
                {
                    // History is fetched one part at a time, each call awaited before the next, so
                    // the request count equals the number of inventory parts.
                    var txs = await _tenantApiClient.GetStockHistoryAsync(p.PartId);
                    int soldRecent = txs.Where(t => t.Type == TransactionType.Sale && t.TransactionDate >= thirtyDaysAgo)
                                        .Sum(t => t.Quantity);
                    // Parts whose recent sale quantities total zero or less are dropped, matching
                    // the UnitsSold > 0 filter in the database path.
                    if (soldRecent <= 0) continue;
                    rows.Add(new {
                        p.PartNumber, Description = p.PartName, Category = p.Category.ToString(),
                        p.QuantityOnHand, p.MinimumStockLevel,
                        UnitCost = p.CostPrice.ToString("C"),
                        TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                        UnitsSold = soldRecent
                    });
                }
                // Ranking and the 50-row cap apply only after every part is gathered. UnitsSold is
                // then folded into text, so 12 sold becomes "Sold: 12 units (30d)".
                var ordered = rows.OrderByDescending(r => r.UnitsSold).Take(50)
                    .Select(r => new {
                        r.PartNumber, r.Description, r.Category,
                        r.QuantityOnHand, r.MinimumStockLevel,
                        r.UnitCost, r.TotalValue,
                        Status = $"Sold: {r.UnitsSold} units (30d)"
                    })
                    .Cast<object>()
                    .ToList();
                InventoryReportGrid.ItemsSource = ordered;
                InventorySummaryText.Text = $"Top 50 Fast Moving Parts (Last 30 Days) | {ordered.Count} Items";
                return;
            }

            // The correlated subquery sums sales per part. Casting to int? lets Sum yield null
            // when no rows match, and ?? 0 turns that into zero so the Where filter removes the
            // part.
            var activeParts = context.InventoryParts.AsNoTracking()
                .Select(p => new
                {
                    p.PartNumber,
                    Description = p.PartName,
                    Category = p.Category.ToString(),
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    UnitCost = p.CostPrice.ToString("C"),
                    TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                    UnitsSold = context.StockTransactions
                        .Where(t => t.PartId == p.PartId && t.Type == TransactionType.Sale && t.TransactionDate >= thirtyDaysAgo)
                        .Sum(t => (int?)t.Quantity) ?? 0
                })
                .Where(p => p.UnitsSold > 0)
                .OrderByDescending(p => p.UnitsSold)
                .Take(50)
                .Select(p => new
                {
                    p.PartNumber,
                    p.Description,
                    p.Category,
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    p.UnitCost,
                    p.TotalValue,
                    Status = $"Sold: {p.UnitsSold} units (30d)"
                })
                .Cast<object>();

            var results = await activeParts.ToListAsync();

            InventoryReportGrid.ItemsSource = results;
            InventorySummaryText.Text = $"Top 50 Fast Moving Parts (Last 30 Days) | {results.Count} Items";
        }
    }
}
