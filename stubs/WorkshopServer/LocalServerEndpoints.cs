// Stand-in for the local web server (http://localhost:5050/api/): the notification queue
// MainWindow fills, and the overview reports. The tenant API serves the same paths, so these
// take no token.
using System.Globalization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Core.Services;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopServer;

internal static class LocalServerEndpoints
{
    public sealed record NotificationAction(int NotificationId, int StaffId);
    public sealed record MessageUpdate(string Message);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/notification/pending", async () =>
        {
            await using var db = new WorkshopDbContext();
            var pending = await db.CustomerNotifications.AsNoTracking()
                .Include(n => n.Customer).Include(n => n.WorkOrder)
                .Where(n => n.Status == NotificationStatus.Pending)
                .OrderBy(n => n.CreatedAt)
                .ToListAsync();
            return pending.Select(n => new
            {
                notificationId = n.NotificationId,
                customerName = n.Customer.FullName,
                workOrderNumber = n.WorkOrder?.WorkOrderNumber ?? string.Empty,
                message = n.Message,
                phoneNumber = n.PhoneNumber ?? string.Empty,
                email = n.Email ?? string.Empty,
                notificationType = n.NotificationType.ToString(),
                createdAt = n.CreatedAt
            });
        });

        api.MapPost("/notification/send", async (NotificationAction request, SMSSettings smsSettings, IHubContext<WorkshopHub> hub) =>
        {
            await using var db = new WorkshopDbContext();
            var notification = await db.CustomerNotifications.Include(n => n.WorkOrder)
                .FirstOrDefaultAsync(n => n.NotificationId == request.NotificationId);
            if (notification == null) return Results.NotFound();
            if (notification.Status != NotificationStatus.Pending) return Results.Conflict($"Notification is {notification.Status}.");

            var sent = !string.IsNullOrWhiteSpace(notification.PhoneNumber)
                       && await new SMSService(smsSettings).SendSMSAsync(notification.PhoneNumber, notification.Message);
            notification.Status = sent ? NotificationStatus.Sent : NotificationStatus.Failed;
            await db.SaveChangesAsync();
            await Realtime.NotificationStatusChanged(hub, notification);
            return sent ? Results.Ok() : Results.Problem("The SMS was not sent.", statusCode: StatusCodes.Status424FailedDependency);
        });

        api.MapPut("/notification/{id:int}/message", async (int id, MessageUpdate request) =>
        {
            await using var db = new WorkshopDbContext();
            var notification = await db.CustomerNotifications.FindAsync(id);
            if (notification == null) return Results.NotFound();
            notification.Message = request.Message;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        api.MapPost("/notification/cancel", async (NotificationAction request, IHubContext<WorkshopHub> hub) =>
        {
            await using var db = new WorkshopDbContext();
            var notification = await db.CustomerNotifications.Include(n => n.WorkOrder)
                .FirstOrDefaultAsync(n => n.NotificationId == request.NotificationId);
            if (notification == null) return Results.NotFound();
            notification.Status = NotificationStatus.Cancelled;
            await db.SaveChangesAsync();
            await Realtime.NotificationStatusChanged(hub, notification);
            return Results.Ok();
        });

        api.MapGet("/reports/technicians", async (DateTime? from, DateTime? to) =>
        {
            await using var db = new WorkshopDbContext();
            var technicians = await db.Staff.AsNoTracking()
                .Where(s => s.IsActive && (s.Role == StaffRole.Technician || s.Role == StaffRole.SeniorTechnician))
                .ToListAsync();
            var completed = await db.WorkOrders.AsNoTracking().Include(w => w.WorkOrderItems)
                .Where(w => w.Status == WorkOrderStatus.Completed && w.AssignedTechnicianId != null)
                .Where(w => from == null || w.CompletedDate >= from)
                .Where(w => to == null || w.CompletedDate < to)
                .ToListAsync();

            return technicians.Select(t =>
            {
                var jobs = completed.Where(w => w.AssignedTechnicianId == t.StaffId).ToList();
                var revenue = jobs.Sum(w => w.TotalAmount);
                return new TechnicianReportRowDto
                {
                    TechnicianName = t.FullName,
                    JobsCompleted = jobs.Count,
                    LaborHours = jobs.SelectMany(w => w.WorkOrderItems).Where(i => i.ItemType == ItemType.Labor).Sum(i => i.LaborHours ?? 0),
                    Revenue = revenue,
                    AvgTicket = jobs.Count == 0 ? 0 : revenue / jobs.Count
                };
            }).OrderByDescending(r => r.Revenue).ToList();
        });

        api.MapGet("/inventory/summary", async () =>
        {
            await using var db = new WorkshopDbContext();
            var parts = await db.InventoryParts.AsNoTracking().Where(p => p.IsActive).ToListAsync();
            var totalValue = parts.Sum(p => p.QuantityOnHand * p.CostPrice);
            return new { totalValue = totalValue.ToString("C", CultureInfo.GetCultureInfo("en-US")) };
        });

        api.MapGet("/inventory", async (string? search, string? category, string? stock) =>
        {
            await using var db = new WorkshopDbContext();
            var parts = await db.InventoryParts.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.PartName).ToListAsync();
            var term = search?.Trim();
            return parts
                .Where(p => string.IsNullOrEmpty(term)
                            || p.PartNumber.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || p.PartName.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || (p.Supplier ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase))
                .Where(p => string.IsNullOrEmpty(category) || string.Equals(p.Category.ToString(), category, StringComparison.OrdinalIgnoreCase))
                .Where(p => stock?.ToLowerInvariant() switch
                {
                    "low" => p.IsLowStock,
                    "out" => p.QuantityOnHand <= 0,
                    _ => true
                })
                .Select(DtoMapping.Part<InventoryPartSummaryDto>)
                .ToList();
        });
    }
}
