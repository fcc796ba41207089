// Stand-in for the tenant API: financial overview, repeat customers, vehicle search and the
// grouped financial report (the technician report is served with the local web server's endpoints).
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopServer;

internal static class ReportEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        // As FinancialOverviewWindow computes it locally
        tenant.MapGet("/reports/financial-overview", async () =>
        {
            await using var db = new WorkshopDbContext();
            var now = DateTime.Now;
            var today = now.Date;
            var month = new DateTime(now.Year, now.Month, 1);
            var completed = await db.WorkOrders.AsNoTracking()
                .Where(w => w.Status == WorkOrderStatus.Completed && w.CompletedDate >= month.AddMonths(-1) && w.CompletedDate < month.AddMonths(1))
                .ToListAsync();
            var thisMonth = completed.Where(w => w.CompletedDate >= month).ToList();
            var outstanding = await db.Invoices.Where(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Cancelled)
                .Select(i => i.TotalAmount - i.AmountPaid).ToListAsync();

            return new FinancialOverviewDto
            {
                TodaysRevenue = await db.Payments.Where(p => p.PaymentDate >= today && p.PaymentDate < today.AddDays(1)).SumAsync(p => p.Amount),
                YesterdayRevenue = await db.Payments.Where(p => p.PaymentDate >= today.AddDays(-1) && p.PaymentDate < today).SumAsync(p => p.Amount),
                MonthlyRevenue = thisMonth.Sum(w => w.TotalAmount),
                MonthlyParts = thisMonth.Sum(w => w.PartsTotal),
                MonthlyLabor = thisMonth.Sum(w => w.LaborTotal),
                LastMonthRevenue = completed.Where(w => w.CompletedDate < month).Sum(w => w.TotalAmount),
                OutstandingInvoices = outstanding.Count,
                OutstandingAmount = outstanding.Where(b => b > 0).Sum(),
                GeneratedAt = now
            };
        });

        tenant.MapGet("/reports/repeat-customers", async () =>
        {
            await using var db = new WorkshopDbContext();
            return (await db.Customers.AsNoTracking().Include(c => c.WorkOrders).Where(c => c.WorkOrders.Count > 1).ToListAsync())
                .Select(c => new RepeatCustomerDto
                {
                    CustomerName = c.FullName, TotalSpent = c.WorkOrders.Sum(w => w.TotalAmount), VisitCount = c.WorkOrders.Count,
                    FirstVisit = c.WorkOrders.Min(w => w.CreatedDate), LastVisit = c.WorkOrders.Max(w => w.CreatedDate)
                })
                .OrderByDescending(r => r.VisitCount).ThenByDescending(r => r.TotalSpent)
                .ToList();
        });

        tenant.MapGet("/reports/vehicle-search", async (string? term) =>
        {
            await using var db = new WorkshopDbContext();
            var text = term?.Trim() ?? string.Empty;
            return (await db.Vehicles.AsNoTracking().Include(v => v.Customer).Include(v => v.WorkOrders).ToListAsync())
                .Where(v => new[] { v.LicensePlate, v.VIN, v.Make, v.Model, v.Customer.FullName }
                    .Any(f => f != null && f.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(v => v.Customer.FullName).ThenBy(v => v.Make).ThenBy(v => v.Model)
                .Take(200)
                .Select(v => new VehicleReportRowDto
                {
                    CustomerName = v.Customer.FullName, Vehicle = DtoMapping.VehicleName(v), LicensePlate = v.LicensePlate, Vin = v.VIN,
                    LastServiceDate = v.LastServiceDate, WorkOrderCount = v.WorkOrders.Count
                })
                .ToList();
        });

        // Completed work orders with CompletedDate in [from, to), by day, ISO week or month
        tenant.MapGet("/reports/financial", async (DateTime from, DateTime to, string? groupBy) =>
        {
            await using var db = new WorkshopDbContext();
            var completed = await db.WorkOrders.AsNoTracking()
                .Where(w => w.Status == WorkOrderStatus.Completed && w.CompletedDate >= from && w.CompletedDate < to)
                .ToListAsync();

            return completed
                .GroupBy(w => Period(w.CompletedDate!.Value, groupBy))
                .Select(g => new FinancialReportRowDto
                {
                    Period = g.Key, WorkOrderCount = g.Count(), PartsRevenue = g.Sum(w => w.PartsTotal), LaborRevenue = g.Sum(w => w.LaborTotal),
                    TotalRevenue = g.Sum(w => w.TotalAmount), AvgTicket = g.Sum(w => w.TotalAmount) / g.Count()
                })
                .OrderBy(r => r.Period)
                .ToList();
        });
    }

    private static string Period(DateTime date, string? groupBy) => groupBy?.ToLowerInvariant() switch
    {
        "week" => $"{ISOWeek.GetYear(date)}-W{ISOWeek.GetWeekOfYear(date):D2}",
        "month" => date.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        _ => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
    };
}
