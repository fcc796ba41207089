// Stand-in for the tenant API: the day's check-ins, their photos, and processing one into a work order.
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;

namespace WorkshopServer;

internal static class IntakeEndpoints
{
    public sealed record ProcessIntake(int? StaffId, int? WorkOrderId, string? WorkOrderStatus, string? Description, string? CustomerConcerns);

    private static string PhotoFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveVo", "IntakePhotos");

    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/intake/today", async (DateTime date) =>
        {
            await using var db = new WorkshopDbContext();
            var day = date.Date;
            return (await db.VehicleIntakes.AsNoTracking().Where(i => i.SubmittedAt >= day && i.SubmittedAt < day.AddDays(1))
                .OrderByDescending(i => i.SubmittedAt).ToListAsync()).Select(Summary);
        });

        tenant.MapGet("/intake/pending", async () =>
        {
            await using var db = new WorkshopDbContext();
            return (await db.VehicleIntakes.AsNoTracking().Where(i => i.Status == IntakeStatus.Pending)
                .OrderByDescending(i => i.SubmittedAt).ToListAsync()).Select(Summary);
        });

        tenant.MapGet("/intake/{id:int}/photos", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            return (await db.VehicleIntakePhotos.AsNoTracking().Where(p => p.IntakeId == id).ToListAsync())
                .Select(p => new IntakePhotoDto { PhotoId = p.PhotoId, FileName = p.FileName, ContentType = ContentType(p.FileName) });
        });

        tenant.MapGet("/intake/{id:int}/photos/{photoId:int}", async (int id, int photoId) =>
        {
            await using var db = new WorkshopDbContext();
            var photo = await db.VehicleIntakePhotos.AsNoTracking().FirstOrDefaultAsync(p => p.IntakeId == id && p.PhotoId == photoId);
            var path = photo == null ? null : Path.Combine(PhotoFolder, Path.GetFileName(photo.FileName));
            return path != null && File.Exists(path) ? Results.File(path, ContentType(path)) : Results.NotFound();
        });

        tenant.MapPut("/intake/{id:int}/process", async (int id, ProcessIntake request, IHubContext<WorkshopHub> hub) =>
        {
            await using var db = new WorkshopDbContext();
            var intake = await db.VehicleIntakes.FindAsync(id);
            if (intake == null) return Results.NotFound("Check-in not found.");

            WorkOrder? workOrder;
            if (request.WorkOrderId.HasValue)
            {
                workOrder = await db.WorkOrders.Include(w => w.Customer).FirstOrDefaultAsync(w => w.WorkOrderId == request.WorkOrderId);
                if (workOrder == null) return Results.NotFound("Work order not found.");
            }
            else
            {
                if (intake.CustomerId == null || intake.VehicleId == null)
                {
                    return Results.Conflict("This check-in has no customer and vehicle on file.");
                }

                workOrder = new WorkOrder
                {
                    WorkOrderNumber = await WorkOrderEndpoints.NextNumberAsync(db),
                    CustomerId = intake.CustomerId.Value,
                    VehicleId = intake.VehicleId.Value,
                    Status = Enum.TryParse<WorkOrderStatus>(request.WorkOrderStatus, true, out var status) ? status : WorkOrderStatus.Pending,
                    Description = request.Description,
                    CustomerConcerns = request.CustomerConcerns,
                    MileageIn = intake.CurrentMileage,
                    CreatedDate = DateTime.Now
                };
                db.WorkOrders.Add(workOrder);
            }

            intake.Status = IntakeStatus.Processed;
            intake.ProcessedAt = DateTime.Now;
            await db.SaveChangesAsync();
            await db.Entry(workOrder).Reference(w => w.Customer).LoadAsync();
            await Realtime.WorkOrderStatusChanged(hub, workOrder);
            return Results.Ok(new { intakeId = intake.IntakeId, workOrderId = workOrder.WorkOrderId, status = intake.Status.ToString() });
        });
    }

    private static IntakeSummaryDto Summary(VehicleIntake i) => new()
    {
        IntakeId = i.IntakeId, CustomerFullName = i.CustomerFullName, Email = i.Email, PhoneNumber = i.PhoneNumber, Vin = i.VIN,
        CurrentMileage = i.CurrentMileage, VehicleDisplayName = i.VehicleDisplayName, ServiceRequested = i.ServiceRequested,
        ComplaintDescription = i.ComplaintDescription, SubmittedAt = i.SubmittedAt, Status = i.Status, UrgencyLevel = i.UrgencyLevel,
        CustomerId = i.CustomerId, VehicleId = i.VehicleId
    };

    private static string ContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "image/jpeg"
    };
}
