/*
 * Vehicle reports built from one shared load of every vehicle with its customer and non-cancelled
 * work orders. Each public method calls LoadAsync again, so each uses its own fresh context and
 * snapshot. The main report groups vehicles by year, make, make and model, and colour, filling
 * each row's shared fields through a local helper. The other two methods list the 25 vehicles with
 * the highest spend and count vehicles and work orders per make and model. All grouping and
 * summing happens in memory.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Data;

/// <summary>The shop's vehicles by year, make, model and colour, with what their work orders came to.</summary>
public static class VehicleIntelligence
{
    public static async Task<VehicleIntelligenceReport> GetVehicleIntelligenceAsync()
    {
        var vehicles = await LoadAsync();
        // The total over all vehicles is the base for every row's RevenuePercent.
        var totalRevenue = vehicles.Sum(v => v.WorkOrders.Sum(w => w.TotalAmount));

        // Fills the fields every group row shares and returns the same row object, so each caller
        // can set its own key fields first.
        T Group<T>(IEnumerable<Vehicle> group, T row) where T : VehicleGroupRow
        {
            var list = group.ToList();
            var orders = list.SelectMany(v => v.WorkOrders).ToList();
            row.VehicleCount = list.Count;
            row.TotalRevenue = orders.Sum(w => w.TotalAmount);
            // The average is per work order, not per vehicle: two vehicles with 4 orders worth 800
            // give 200.
            row.AvgRoDollars = orders.Count == 0 ? 0 : row.TotalRevenue / orders.Count;
            // Rounded to one decimal: 250 of 1000 gives 25.0; rounding means a column's
            // percentages may not add up to exactly 100.
            row.RevenuePercent = totalRevenue == 0 ? 0 : Math.Round(row.TotalRevenue / totalRevenue * 100, 1);
            return row;
        }

        // Years run oldest first. Makes and models are ordered by vehicle count, then revenue.
        // Blank or missing colours are grouped as "Unknown".
        return new VehicleIntelligenceReport
        {
            TotalVehicles = vehicles.Count,
            TotalRevenue = totalRevenue,
            ByYear = vehicles.GroupBy(v => v.Year).OrderBy(g => g.Key).Select(g => Group(g, new YearRow { Year = g.Key })).ToList(),
            ByMake = vehicles.GroupBy(v => v.Make).Select(g => Group(g, new MakeRow { InHub = true, Make = g.Key }))
                .OrderByDescending(r => r.VehicleCount).ThenByDescending(r => r.TotalRevenue).ToList(),
            ByModel = vehicles.GroupBy(v => (v.Make, v.Model)).Select(g => Group(g, new ModelRow { Make = g.Key.Make, Model = g.Key.Model }))
                .OrderByDescending(r => r.VehicleCount).ThenByDescending(r => r.TotalRevenue).ToList(),
            ByColor = vehicles.GroupBy(v => string.IsNullOrWhiteSpace(v.Color) ? "Unknown" : v.Color!).Select(g => Group(g, new ColorRow { Color = g.Key }))
                .OrderByDescending(r => r.VehicleCount).ToList()
        };
    }

    /// <summary>The vehicles their customers spent most on.</summary>
    public static async Task<List<VehicleInsightRow>> GetTopVehicleInsightsAsync() =>
        (await LoadAsync())
            .Select(v => new VehicleInsightRow
            {
                CustomerName = v.Customer.FullName, Vehicle = $"{v.Year} {v.Make} {v.Model}", Plate = v.LicensePlate, SourceIcon = "🔧",
                TotalSpent = v.WorkOrders.Sum(w => w.TotalAmount), VisitCount = v.WorkOrders.Count,
                LastVisitDate = v.WorkOrders.Max(w => (DateTime?)w.CreatedDate),
                OpenJobs = v.WorkOrders.Count(w => w.Status != WorkOrderStatus.Completed && w.Status != WorkOrderStatus.Cancelled)
            })
            .OrderByDescending(r => r.TotalSpent)
            .Take(25)
            .ToList();

    /// <summary>Vehicles and their work orders per make, and per model within it.</summary>
    public static async Task<List<VinDensityRow>> GetVehicleVinDensityAsync() =>
        (await LoadAsync())
            .GroupBy(v => v.Make)
            .Select(g => new VinDensityRow
            {
                InHub = true, Make = g.Key, VehicleCount = g.Count(), TotalRecords = g.Sum(v => v.WorkOrders.Count),
                Models = g.GroupBy(v => v.Model).Select(m => new VinDensityModelRow
                {
                    Model = $"{g.Key} - {m.Key}", VehicleCount = m.Count(), TotalRecords = m.Sum(v => v.WorkOrders.Count)
                }).OrderByDescending(m => m.VehicleCount).ToList()
            })
            .OrderByDescending(r => r.VehicleCount)
            .ToList();

    private static async Task<List<Vehicle>> LoadAsync()
    {
        await using var db = new WorkshopDbContext();
        // Cancelled work orders are filtered out here, so every figure in this class leaves them
        // out.
        return await db.Vehicles.AsNoTracking().Include(v => v.Customer).Include(v => v.WorkOrders.Where(w => w.Status != WorkOrderStatus.Cancelled)).ToListAsync();
    }
}

public sealed class VehicleIntelligenceReport
{
    public List<YearRow> ByYear { get; set; } = new();
    public List<MakeRow> ByMake { get; set; } = new();
    public List<ModelRow> ByModel { get; set; } = new();
    public List<ColorRow> ByColor { get; set; } = new();
    public int TotalVehicles { get; set; }
    public decimal TotalRevenue { get; set; }
}

/// <summary>
/// Fields shared by every grouping row, all filled by the Group helper in
/// GetVehicleIntelligenceAsync.
/// </summary>
public abstract class VehicleGroupRow
{
    public int VehicleCount { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AvgRoDollars { get; set; }
    public decimal RevenuePercent { get; set; }
}

public sealed class YearRow : VehicleGroupRow
{
    public int Year { get; set; }
}

/// <summary>InHub: the make is in this shop's database (always: the reports read only this shop's database).</summary>
public sealed class MakeRow : VehicleGroupRow
{
    public bool InHub { get; set; }
    public string Make { get; set; } = string.Empty;
}

public sealed class ModelRow : VehicleGroupRow
{
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
}

public sealed class ColorRow : VehicleGroupRow
{
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// GetTopVehicleInsightsAsync gives every row the same fixed SourceIcon; LastVisitDate is null for
/// a vehicle with no work orders.
/// </summary>
public sealed class VehicleInsightRow
{
    public string CustomerName { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
    public string Plate { get; set; } = string.Empty;
    public string SourceIcon { get; set; } = string.Empty;
    public decimal TotalSpent { get; set; }
    public int VisitCount { get; set; }
    public DateTime? LastVisitDate { get; set; }
    public int OpenJobs { get; set; }
}

/// <summary>
/// TotalRecords counts non-cancelled work orders, and each model row's Model text is the make and
/// model joined by " - ".
/// </summary>
public sealed class VinDensityRow
{
    public bool InHub { get; set; }
    public string Make { get; set; } = string.Empty;
    public int VehicleCount { get; set; }
    public int TotalRecords { get; set; }
    public List<VinDensityModelRow> Models { get; set; } = new();
}

public sealed class VinDensityModelRow
{
    public string Model { get; set; } = string.Empty;
    public int VehicleCount { get; set; }
    public int TotalRecords { get; set; }
}
