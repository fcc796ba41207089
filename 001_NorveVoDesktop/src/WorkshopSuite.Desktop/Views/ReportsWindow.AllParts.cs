/*
 * Fills the inventory report grid with every part, read from the tenant API in cloud mode or from
 * the local database otherwise, and then writes a count and total value line. Both paths build the
 * same row shape, with cost and value already formatted as currency text. The grid must be filled
 * first, because the cloud total is parsed back out of those rows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Services;
using NorveVo.Core.Data;

namespace WorkshopSuite.Views;

public partial class ReportsWindow : Window
{
    private async Task LoadAllPartsReport(WorkshopDbContext context)
    {
        List<object> parts;

        if (CloudModeHelper.IsCloudApiMode())
        {
            // Cloud rows carry no active flag, so every part from this path is shown as "Active".
            var tenantParts = await _tenantApiClient.GetInventoryAsync();
            // Grid columns bind to properties; anonymous types are fine for ItemsSource.
            parts = tenantParts
                .OrderBy(p => p.Category).ThenBy(p => p.PartNumber)
                .Select(p => new
                {
                    p.PartNumber,
                    Description = p.PartName,
                    Category = p.Category.ToString(),
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    UnitCost = p.CostPrice.ToString("C"),
                    TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                    Status = "Active"
                })
                .Cast<object>()
                .ToList();
        }
        else
        {
            // No-tracking suits this read-only report, and sorting and projection run as one
            // query.
            parts = await context.InventoryParts
                .AsNoTracking()
                .OrderBy(p => p.Category).ThenBy(p => p.PartNumber)
                .Select(p => new {
                    p.PartNumber,
                    Description = p.PartName,
                    Category = p.Category.ToString(),
                    p.QuantityOnHand,
                    p.MinimumStockLevel,
                    UnitCost = p.CostPrice.ToString("C"),
                    TotalValue = (p.QuantityOnHand * p.CostPrice).ToString("C"),
                    Status = p.IsActive ? "Active" : "Inactive"
                })
                .Cast<object>()
                .ToListAsync();
        }

        InventoryReportGrid.ItemsSource = parts;

        // Inventory summary = totalValue
        decimal totalValue;
        if (CloudModeHelper.IsCloudApiMode())
        {
            // Reflection reads each row's formatted TotalValue, and the current culture parses it
            // back, so the sum adds rounded amounts. For example, two rows shown as $10.00 and
            // $2.50 give 12.50.
            totalValue = parts.Sum(p => decimal.Parse(p.GetType().GetProperty("TotalValue")!.GetValue(p)!.ToString()!, NumberStyles.Currency));
        }
        else
        {
            // The local total is a second database query over unformatted values, so it is not
            // rounded per row.
            totalValue = await context.InventoryParts.SumAsync(p => p.QuantityOnHand * p.CostPrice);
        }
        InventorySummaryText.Text = $"{parts.Count} Total Parts | Total Inventory Value: {totalValue:C}";
    }
}
