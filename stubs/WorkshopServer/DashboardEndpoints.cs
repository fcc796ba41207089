// Stand-in for the tenant API: dashboard summary, company settings and desktop update manifests.
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopServer;

internal static class DashboardEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        // The figures MainWindow computes from the local database
        tenant.MapGet("/dashboard/summary", async () =>
        {
            await using var db = new WorkshopDbContext();
            var today = DateTime.Now.Date;
            var open = db.WorkOrders.Where(w => w.Status != WorkOrderStatus.Completed && w.Status != WorkOrderStatus.Cancelled);
            var outstanding = await db.Invoices.Where(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Cancelled)
                .Select(i => i.TotalAmount - i.AmountPaid).ToListAsync();

            return new DashboardSummaryDto
            {
                TodaysCheckins = await db.VehicleIntakes.CountAsync(i => i.SubmittedAt >= today && i.SubmittedAt < today.AddDays(1)),
                YesterdayCheckins = await db.VehicleIntakes.CountAsync(i => i.SubmittedAt >= today.AddDays(-1) && i.SubmittedAt < today),
                LastSevenDaysCount = await db.VehicleIntakes.CountAsync(i => i.SubmittedAt >= today.AddDays(-7) && i.SubmittedAt < today),
                PendingCheckins = await db.VehicleIntakes.CountAsync(i => i.Status == IntakeStatus.Pending),
                OpenNotifications = await db.CustomerNotifications.CountAsync(n => n.Status == NotificationStatus.Pending),
                ActiveCustomers = await db.Customers.CountAsync(c => c.IsActive),
                ActiveWorkOrders = await open.CountAsync(),
                TodayCompletedCount = await db.WorkOrders.CountAsync(w => w.Status == WorkOrderStatus.Completed
                                                                          && w.CompletedDate >= today && w.CompletedDate < today.AddDays(1)),
                PendingApprovals = await db.WorkOrders.CountAsync(w => w.Status == WorkOrderStatus.AwaitingApproval),
                OutstandingInvoices = outstanding.Count,
                OutstandingAmount = outstanding.Where(b => b > 0).Sum(),
                TotalActiveTechs = await db.Staff.CountAsync(s => s.IsActive && (s.Role == StaffRole.Technician || s.Role == StaffRole.SeniorTechnician)),
                TechsWithActiveWork = await open.Where(w => w.AssignedTechnicianId != null).Select(w => w.AssignedTechnicianId).Distinct().CountAsync(),
                JobBoard = (await open.AsNoTracking().Include(w => w.Customer).Include(w => w.Vehicle).Include(w => w.WorkOrderItems)
                        .OrderByDescending(w => w.CreatedDate).Take(8).ToListAsync())
                    .Select(DtoMapping.WorkOrderSummary).ToList(),
                Notifications = (await db.CustomerNotifications.AsNoTracking().Include(n => n.Customer).Include(n => n.WorkOrder)
                        .Where(n => n.Status == NotificationStatus.Pending).OrderBy(n => n.CreatedAt).Take(5).ToListAsync())
                    .Select(n => new NotificationPreviewDto
                    {
                        NotificationId = n.NotificationId, CustomerName = n.Customer.FullName,
                        WorkOrderNumber = n.WorkOrder?.WorkOrderNumber ?? "WO", Message = n.Message,
                        PhoneNumber = n.PhoneNumber ?? "N/A", CreatedAt = n.CreatedAt
                    }).ToList(),
                InventoryAlerts = await db.InventoryParts.AsNoTracking()
                    .Where(p => p.IsActive && (p.QuantityOnHand <= p.MinimumStockLevel || p.QuantityOnHand <= 5))
                    .OrderBy(p => p.QuantityOnHand).Take(5)
                    .Select(p => new InventoryAlertDto
                    {
                        PartId = p.PartId, PartName = p.PartName, QuantityOnHand = p.QuantityOnHand, MinimumStockLevel = p.MinimumStockLevel
                    }).ToListAsync()
            };
        });

        tenant.MapGet("/company", async () =>
        {
            await using var db = new WorkshopDbContext();
            var settings = await db.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
            return new CompanySettingsDto { CompanyName = settings?.CompanyName ?? string.Empty, LogoBase64 = settings?.LogoBase64 };
        });

        tenant.MapPut("/company", async (CompanySettingsDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var settings = await db.CompanySettings.FirstOrDefaultAsync();
            if (settings == null)
            {
                settings = new CompanySettings();
                db.CompanySettings.Add(settings);
            }

            settings.CompanyName = request.CompanyName;
            settings.LogoBase64 = request.LogoBase64;
            settings.LastUpdated = DateTime.Now;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // A published manifest is a file desktop-updates/{channel}.json beside the database
        tenant.MapGet("/desktop-updates/latest", (string channel) =>
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveVo",
                "desktop-updates", $"{Path.GetFileName(channel)}.json");
            return File.Exists(path) ? Results.File(path, "application/json") : Results.NotFound();
        });
    }
}
