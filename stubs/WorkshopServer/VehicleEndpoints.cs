// Stand-in for the tenant API: vehicles and their service records.
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;

namespace WorkshopServer;

internal static class VehicleEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/vehicles", async (int? customerId, string? search) =>
        {
            await using var db = new WorkshopDbContext();
            var vehicles = await db.Vehicles.AsNoTracking().Include(v => v.Customer)
                .Where(v => v.Customer.IsActive && (customerId == null || v.CustomerId == customerId))
                .OrderBy(v => v.Make).ThenBy(v => v.Model).ToListAsync();
            var term = search?.Trim();
            return vehicles
                .Where(v => string.IsNullOrEmpty(term) || new[] { v.Make, v.Model, v.VIN, v.LicensePlate, v.Customer.FullName }
                    .Any(f => f != null && f.Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Select(Mapping.VehicleSummary)
                .ToList();
        });

        tenant.MapPost("/vehicles", async (VehicleUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            if (!await db.Customers.AnyAsync(c => c.CustomerId == request.CustomerId)) return Results.BadRequest("Customer not found.");
            var vehicle = new Vehicle();
            Apply(vehicle, request);
            db.Vehicles.Add(vehicle);
            await db.SaveChangesAsync();
            return Results.Ok(new VehicleDetailDto { VehicleId = vehicle.VehicleId });
        });

        tenant.MapPut("/vehicles/{id:int}", async (int id, VehicleUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var vehicle = await db.Vehicles.FindAsync(id);
            if (vehicle == null) return Results.NotFound();
            if (!await db.Customers.AnyAsync(c => c.CustomerId == request.CustomerId)) return Results.BadRequest("Customer not found.");
            Apply(vehicle, request);
            await db.SaveChangesAsync();
            return Results.Ok(new VehicleDetailDto { VehicleId = id });
        });

        tenant.MapDelete("/vehicles/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var vehicle = await db.Vehicles.Include(v => v.ServiceRecords).FirstOrDefaultAsync(v => v.VehicleId == id);
            if (vehicle == null) return Results.NotFound();
            if (await db.WorkOrders.AnyAsync(w => w.VehicleId == id)) return Results.Conflict("This vehicle has work orders and cannot be deleted.");

            db.ServiceRecords.RemoveRange(vehicle.ServiceRecords);
            db.Vehicles.Remove(vehicle);
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        tenant.MapGet("/vehicles/{vehicleId:int}/services", async (int vehicleId) =>
        {
            await using var db = new WorkshopDbContext();
            return (await db.ServiceRecords.AsNoTracking().Where(r => r.VehicleId == vehicleId)
                .OrderByDescending(r => r.ServiceDate).ToListAsync()).Select(Mapping.ServiceRecord);
        });

        tenant.MapPost("/vehicles/{vehicleId:int}/services", (int vehicleId, ServiceRecordUpsertDto request) => SaveServiceAsync(vehicleId, null, request));

        tenant.MapPut("/vehicles/{vehicleId:int}/services/{recordId:int}", (int vehicleId, int recordId, ServiceRecordUpsertDto request) =>
            SaveServiceAsync(vehicleId, recordId, request));

        tenant.MapDelete("/vehicles/{vehicleId:int}/services/{recordId:int}", async (int vehicleId, int recordId) =>
        {
            await using var db = new WorkshopDbContext();
            var record = await db.ServiceRecords.FirstOrDefaultAsync(r => r.ServiceRecordId == recordId && r.VehicleId == vehicleId);
            if (record == null) return Results.NotFound();
            db.ServiceRecords.Remove(record);
            await db.SaveChangesAsync();
            await UpdateLastServiceDateAsync(db, vehicleId);
            return Results.Ok();
        });
    }

    private static void Apply(Vehicle vehicle, VehicleUpsertDto request)
    {
        vehicle.CustomerId = request.CustomerId;
        vehicle.Make = request.Make;
        vehicle.Model = request.Model;
        vehicle.Year = request.Year;
        vehicle.VIN = request.VIN.Trim().ToUpperInvariant();
        vehicle.LicensePlate = request.LicensePlate?.Trim().ToUpperInvariant() ?? string.Empty;
        vehicle.Color = request.Color;
        vehicle.Mileage = request.Mileage ?? 0;
        vehicle.EngineType = request.EngineType;
        vehicle.Transmission = request.Transmission;
        vehicle.Notes = request.Notes;
    }

    private static async Task<IResult> SaveServiceAsync(int vehicleId, int? recordId, ServiceRecordUpsertDto request)
    {
        await using var db = new WorkshopDbContext();
        if (!await db.Vehicles.AnyAsync(v => v.VehicleId == vehicleId)) return Results.NotFound("Vehicle not found.");

        var record = recordId == null
            ? db.ServiceRecords.Add(new ServiceRecord { VehicleId = vehicleId }).Entity
            : await db.ServiceRecords.FirstOrDefaultAsync(r => r.ServiceRecordId == recordId && r.VehicleId == vehicleId);
        if (record == null) return Results.NotFound();

        record.ServiceDate = request.ServiceDate;
        record.ServiceType = request.ServiceType;
        record.Description = request.Description;
        record.MileageAtService = request.MileageAtService;
        record.Cost = request.Cost;
        record.TechnicianId = request.TechnicianId;
        record.PerformedBy = request.PerformedBy ?? "Unknown";
        record.PartsUsed = request.PartsUsed;
        record.Notes = request.Notes;
        await db.SaveChangesAsync();
        await UpdateLastServiceDateAsync(db, vehicleId);
        return Results.Ok(Mapping.ServiceRecord(record));
    }

    /// <summary>The vehicle's LastServiceDate follows its latest service record.</summary>
    private static async Task UpdateLastServiceDateAsync(WorkshopDbContext db, int vehicleId)
    {
        var vehicle = await db.Vehicles.FindAsync(vehicleId);
        vehicle!.LastServiceDate = await db.ServiceRecords.Where(r => r.VehicleId == vehicleId).MaxAsync(r => (DateTime?)r.ServiceDate);
        await db.SaveChangesAsync();
    }
}
