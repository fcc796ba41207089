// Stand-in for the tenant API: work orders, their items and status changes, and the notifications they queue.
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Services;

namespace WorkshopServer;

internal static class WorkOrderEndpoints
{
    public sealed record StatusChange(string Status, int? StaffId, bool QueueSms);

    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/workorders", async (int? count, string? status, string? search) =>
        {
            await using var db = new WorkshopDbContext();
            var query = WithDetails(db.WorkOrders.AsNoTracking());
            if (!string.IsNullOrWhiteSpace(status))
            {
                if (!Enum.TryParse<WorkOrderStatus>(status, true, out var wanted)) return Results.BadRequest($"Unknown status {status}.");
                query = query.Where(w => w.Status == wanted);
            }

            var term = search?.Trim();
            var list = (await query.OrderByDescending(w => w.CreatedDate).ToListAsync())
                .Where(w => string.IsNullOrEmpty(term) || new[]
                {
                    w.WorkOrderNumber, w.Customer.FullName, w.Vehicle.Make, w.Vehicle.Model, w.Vehicle.LicensePlate, w.Description
                }.Any(f => f != null && f.Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Take(count ?? 50)
                .Select(DtoMapping.WorkOrderSummary);
            return Results.Ok(list);
        });

        tenant.MapGet("/workorders/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var workOrder = await WithDetails(db.WorkOrders.AsNoTracking()).FirstOrDefaultAsync(w => w.WorkOrderId == id);
            return workOrder == null ? Results.NotFound() : Results.Ok(Mapping.WorkOrderDetail(workOrder));
        });

        tenant.MapPost("/workorders", async (TenantApiClient.WorkOrderUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var error = await ValidateAsync(db, request);
            if (error != null) return Results.BadRequest(error);

            var workOrder = new WorkOrder { CreatedDate = request.CreatedDate ?? DateTime.Now };
            db.WorkOrders.Add(workOrder);
            workOrder.WorkOrderNumber = string.IsNullOrWhiteSpace(request.WorkOrderNumber) ? await NextNumberAsync(db) : request.WorkOrderNumber;
            Apply(workOrder, request);
            await db.SaveChangesAsync();
            return Results.Ok(Mapping.WorkOrderDetail(await WithDetails(db.WorkOrders).FirstAsync(w => w.WorkOrderId == workOrder.WorkOrderId)));
        });

        tenant.MapPut("/workorders/{id:int}", async (int id, TenantApiClient.WorkOrderUpsertDto request, IHubContext<WorkshopHub> hub) =>
        {
            await using var db = new WorkshopDbContext();
            var workOrder = await WithDetails(db.WorkOrders).FirstOrDefaultAsync(w => w.WorkOrderId == id);
            if (workOrder == null) return Results.NotFound();
            var error = await ValidateAsync(db, request);
            if (error != null) return Results.BadRequest(error);

            var oldStatus = workOrder.Status;
            db.WorkOrderItems.RemoveRange(workOrder.WorkOrderItems);
            workOrder.WorkOrderItems.Clear();
            if (!string.IsNullOrWhiteSpace(request.WorkOrderNumber)) workOrder.WorkOrderNumber = request.WorkOrderNumber;
            if (request.CreatedDate.HasValue) workOrder.CreatedDate = request.CreatedDate.Value;
            Apply(workOrder, request);
            await db.SaveChangesAsync();
            if (workOrder.Status != oldStatus) await Realtime.WorkOrderStatusChanged(hub, workOrder);
            return Results.Ok(Mapping.WorkOrderDetail(await WithDetails(db.WorkOrders).FirstAsync(w => w.WorkOrderId == id)));
        });

        tenant.MapPost("/workorders/{id:int}/status", async (int id, StatusChange request, IHubContext<WorkshopHub> hub) =>
        {
            if (!Enum.TryParse<WorkOrderStatus>(request.Status, true, out var newStatus)) return Results.BadRequest($"Unknown status {request.Status}.");

            await using var db = new WorkshopDbContext();
            var workOrder = await WithDetails(db.WorkOrders).FirstOrDefaultAsync(w => w.WorkOrderId == id);
            if (workOrder == null) return Results.NotFound();

            db.WorkOrderStatusHistory.Add(new WorkOrderStatusHistory
            {
                WorkOrderId = id, OldStatus = workOrder.Status, NewStatus = newStatus, ChangedAt = DateTime.Now,
                ChangedByStaffId = request.StaffId ?? 0, Notes = "Status change"
            });
            SetStatus(workOrder, newStatus);

            CustomerNotification? notification = null;
            if (request.QueueSms)
            {
                notification = new CustomerNotification
                {
                    WorkOrderId = id, CustomerId = workOrder.CustomerId, NotificationType = NotificationType.VehicleReady,
                    Status = NotificationStatus.Pending, PhoneNumber = workOrder.Customer.PhoneNumber, Email = workOrder.Customer.Email,
                    Message = $"Good news! Your {DtoMapping.VehicleName(workOrder.Vehicle)} is ready for pickup. Work Order: {workOrder.WorkOrderNumber}"
                };
                db.CustomerNotifications.Add(notification);
            }

            await db.SaveChangesAsync();
            if (notification != null) await Realtime.NewNotificationPending(hub, notification, workOrder.Customer.FullName, workOrder.WorkOrderNumber);
            await Realtime.WorkOrderStatusChanged(hub, workOrder);
            return Results.Ok();
        });

        tenant.MapPost("/workorders/{id:int}/cancel", async (int id, IHubContext<WorkshopHub> hub) =>
        {
            await using var db = new WorkshopDbContext();
            var workOrder = await db.WorkOrders.Include(w => w.Customer).FirstOrDefaultAsync(w => w.WorkOrderId == id);
            if (workOrder == null) return Results.NotFound();
            if (workOrder.Status == WorkOrderStatus.Completed) return Results.Conflict("Completed work orders cannot be cancelled.");
            workOrder.Status = WorkOrderStatus.Cancelled;
            await db.SaveChangesAsync();
            await Realtime.WorkOrderStatusChanged(hub, workOrder);
            return Results.Ok();
        });

        tenant.MapDelete("/workorders/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var workOrder = await db.WorkOrders.Include(w => w.Invoice).Include(w => w.WorkOrderItems)
                .FirstOrDefaultAsync(w => w.WorkOrderId == id);
            if (workOrder == null) return Results.NotFound();
            if (workOrder.Invoice != null) return Results.Conflict("This work order has an invoice and cannot be deleted.");

            db.WorkOrders.Remove(workOrder);
            await db.SaveChangesAsync();
            return Results.Ok();
        });
    }

    public static async Task<string> NextNumberAsync(WorkshopDbContext db)
    {
        var next = (await db.WorkOrders.MaxAsync(w => (int?)w.WorkOrderId) ?? 0) + 1;
        return $"WO-{DateTime.Now:yyyy}-{next:D4}";
    }

    private static IQueryable<WorkOrder> WithDetails(IQueryable<WorkOrder> query) =>
        query.Include(w => w.Customer).Include(w => w.Vehicle).Include(w => w.WorkOrderItems);

    private static async Task<string?> ValidateAsync(WorkshopDbContext db, TenantApiClient.WorkOrderUpsertDto request)
    {
        if (!await db.Customers.AnyAsync(c => c.CustomerId == request.CustomerId)) return "Customer not found.";
        if (!await db.Vehicles.AnyAsync(v => v.VehicleId == request.VehicleId && v.CustomerId == request.CustomerId))
            return "Vehicle not found for this customer.";
        return Enum.TryParse<WorkOrderStatus>(request.Status, true, out _) ? null : $"Unknown status {request.Status}.";
    }

    private static void SetStatus(WorkOrder workOrder, WorkOrderStatus status)
    {
        workOrder.Status = status;
        if (status == WorkOrderStatus.Completed && workOrder.CompletedDate == null) workOrder.CompletedDate = DateTime.Now;
    }

    /// <summary>Copies the request onto the work order and computes its totals (rates are fractions).</summary>
    private static void Apply(WorkOrder workOrder, TenantApiClient.WorkOrderUpsertDto request)
    {
        workOrder.CustomerId = request.CustomerId;
        workOrder.VehicleId = request.VehicleId;
        workOrder.ScheduledDate = request.ScheduledDate;
        workOrder.Description = request.Description;
        workOrder.CustomerConcerns = request.CustomerConcerns;
        workOrder.TechnicianNotes = request.TechnicianNotes;
        workOrder.Notes = request.InternalNotes;
        workOrder.AssignedTechnicianId = request.AssignedTechnicianId;
        workOrder.MileageIn = request.MileageIn;
        workOrder.MileageOut = request.MileageOut;
        workOrder.TaxRate = request.TaxRate ?? 0;
        workOrder.DiscountRate = request.DiscountRate ?? 0;
        workOrder.IsEstimate = request.IsEstimate;
        workOrder.CustomerApproved = request.CustomerApproved;
        SetStatus(workOrder, Enum.Parse<WorkOrderStatus>(request.Status, true));

        foreach (var item in request.Items ?? [])
        {
            var gross = item.LaborHours.HasValue && item.LaborRate.HasValue ? item.LaborHours.Value * item.LaborRate.Value : item.Quantity * item.UnitPrice;
            workOrder.WorkOrderItems.Add(new WorkOrderItem
            {
                ItemType = Enum.TryParse<ItemType>(item.ItemType, true, out var type) ? type : ItemType.Part,
                Description = item.Description, Quantity = (int)item.Quantity, UnitPrice = item.UnitPrice,
                Discount = item.Discount, LaborHours = item.LaborHours, LaborRate = item.LaborRate, Total = gross - item.Discount
            });
        }

        workOrder.PartsTotal = workOrder.WorkOrderItems.Where(i => i.ItemType == ItemType.Part).Sum(i => i.Total);
        workOrder.LaborTotal = workOrder.WorkOrderItems.Where(i => i.ItemType == ItemType.Labor).Sum(i => i.Total);
        workOrder.SubTotal = workOrder.PartsTotal + workOrder.LaborTotal;
        workOrder.TaxAmount = workOrder.SubTotal * workOrder.TaxRate;
        workOrder.DiscountAmount = workOrder.SubTotal * workOrder.DiscountRate;
        workOrder.TotalAmount = workOrder.SubTotal + workOrder.TaxAmount - workOrder.DiscountAmount;
    }
}
