/*
 * Builds a report of slow-moving inventory parts. It gathers every part with its most recent sale
 * date, either from the tenant API in cloud mode or from the local database. It then keeps parts
 * with no sale at all or none since the six-month cutoff. The fifty with the highest stock value
 * go to the grid as formatted text. The summary line adds up the value across every slow-moving
 * part, not just those fifty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;

namespace WorkshopSuite.Views;

public partial class ReportsWindow : Window
{
    private async Task LoadSlowMovingReport(WorkshopDbContext context)
    {
        // The cutoff is today at midnight minus six months, so a part whose last sale falls
        // exactly on that date still counts as slow-moving.
        var sixMonthsAgo = DateTime.Today.AddMonths(-6);

        List<object> slowMovingObjects;
        if (CloudModeHelper.IsCloudApiMode())
        {
            var overview = await _tenantApiClient.GetInventoryAsync();
            var parts = new List<object>();
            foreach (var p in overview)
            {
                // This makes one history request per part, awaited in sequence.
                var history = await _tenantApiClient.GetStockHistoryAsync(p.PartId);
                // The result is null when the part has no Sale transactions, which the filter
                // below treats as slow-moving.
                var lastSale = history
                    .Where(t => t.Type == TransactionType.Sale)
                    .OrderByDescending(t => t.TransactionDate)
                    .Select(t => (DateTime?)t.TransactionDate)
                    .FirstOrDefault();
                parts.Add(new
                {
                    p.PartId,
                    p.PartNumber,
                    Description = p.PartName,
                    Category = p.Category.ToString(),
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    UnitCost = p.CostPrice,
                    TotalValue = p.QuantityOnHand * p.CostPrice,
                    LastSale = lastSale
                });
            }
            slowMovingObjects = parts.Cast<object>().ToList();
        }
        else
        {
            // The last sale date is a correlated subquery per part. The Cast makes this branch
            // yield the same List<object> shape as the cloud branch, so the code below handles
            // both alike.
            slowMovingObjects = await context.InventoryParts
                .AsNoTracking()
                .Select(p => new
                {
                    p.PartId,
                    p.PartNumber,
                    Description = p.PartName,
                    Category = p.Category.ToString(),
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    UnitCost = p.CostPrice,
                    TotalValue = p.QuantityOnHand * p.CostPrice,
                    LastSale = context.StockTransactions
                        .Where(t => t.PartId == p.PartId && t.Type == TransactionType.Sale)
                        .OrderByDescending(t => t.TransactionDate)
                        .Select(t => (DateTime?)t.TransactionDate)
                        .FirstOrDefault()
                })
                .Cast<object>()
                .ToListAsync();
        }

        // For example, 10 units at a cost of 5.00 give a TotalValue of 50.00, and parts are ranked
        // on that figure before the first 50 are taken.
        var slowMovingData = slowMovingObjects
            .Where(p =>
            {
                // The member is read through dynamic at runtime, which works only because both
                // branches build objects with the same member names.
                var lastSale = ((DateTime?)((dynamic)p).LastSale);
                return lastSale == null || lastSale <= sixMonthsAgo;
            })
            .OrderByDescending(p => (decimal)((dynamic)p).TotalValue)
            .Take(50)
            .Select(p => new
            {
                PartNumber = (string)((dynamic)p).PartNumber,
                Description = (string)((dynamic)p).Description,
                Category = (string)((dynamic)p).Category,
                QuantityOnHand = (int)((dynamic)p).QuantityOnHand,
                MinimumStockLevel = (int)((dynamic)p).MinimumStockLevel,
                UnitCost = ((decimal)((dynamic)p).UnitCost).ToString("C"),
                TotalValue = ((decimal)((dynamic)p).TotalValue).ToString("C"),
                LastSale = ((DateTime?)((dynamic)p).LastSale).HasValue
                    ? $"Last: {((DateTime?)((dynamic)p).LastSale)!.Value:MM/dd/yyyy}"
                    : "No Sales"
            })
            .ToList();

        InventoryReportGrid.ItemsSource = slowMovingData;
        // The filter is applied again to the full list, so when more than 50 parts qualify this
        // total exceeds the sum of the grid rows.
        var tiedUpValue = slowMovingObjects
            .Where(p =>
            {
                var lastSale = ((DateTime?)((dynamic)p).LastSale);
                return lastSale == null || lastSale <= sixMonthsAgo;
            })
            .Sum(p => (decimal)((dynamic)p).TotalValue);
        // The count shown is the grid row count, which is capped at 50.
        InventorySummaryText.Text = $"{slowMovingData.Count} Slow Moving Parts (6+ months no sales) | Tied Up Value: {tiedUpValue:C}";
    }
}
