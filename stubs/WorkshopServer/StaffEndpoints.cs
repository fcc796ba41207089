// Stand-in for the tenant API: staff, their passwords and technician PINs.
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Core.Security;
using WorkshopSuite.Helpers;
using WorkshopSuite.Models;

namespace WorkshopServer;

internal static class StaffEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/staff", async (string? search, string? role, string? status) =>
        {
            await using var db = new WorkshopDbContext();
            var term = search?.Trim();
            return (await db.Staff.AsNoTracking().OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToListAsync())
                .Where(s => string.IsNullOrEmpty(term) || new[] { s.FirstName, s.LastName, s.Email, s.PhoneNumber, s.StaffNumber, s.Username }
                    .Any(f => f != null && f.Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Where(s => string.IsNullOrEmpty(role) || string.Equals(s.Role.ToString(), role, StringComparison.OrdinalIgnoreCase))
                .Where(s => status?.ToLowerInvariant() switch { "active" => s.IsActive, "inactive" => !s.IsActive, _ => true })
                .Select(Mapping.StaffSummary)
                .ToList();
        });

        tenant.MapGet("/staff/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var staff = await db.Staff.FindAsync(id);
            return staff == null ? Results.NotFound() : Results.Ok(Mapping.StaffDetail(staff));
        });

        tenant.MapPost("/staff", (StaffUpsertDto request) => SaveAsync(null, request));

        tenant.MapPut("/staff/{id:int}", (int id, StaffUpsertDto request) => SaveAsync(id, request));

        tenant.MapPost("/staff/{id:int}/activate", (int id) => UpdateAsync(id, s => s.IsActive = true));

        tenant.MapPost("/staff/{id:int}/deactivate", (int id) => UpdateAsync(id, s => s.IsActive = false));

        tenant.MapPost("/staff/{id:int}/password", (int id, SetPasswordRequest request) =>
            string.IsNullOrWhiteSpace(request.NewPassword)
                ? Task.FromResult(Results.BadRequest("A password is required."))
                : UpdateAsync(id, s => s.PasswordHash = PasswordHelper.HashPassword(request.NewPassword)));

        // A new 6-digit PIN: stored as a hash, returned once
        tenant.MapPost("/staff/{id:int}/technicianpin", async (int id) =>
        {
            var pin = TechnicianPinHelper.GeneratePin(6);
            var result = await UpdateAsync(id, s =>
            {
                (s.TechnicianPinHash, s.TechnicianPinSalt) = TechnicianPinHelper.HashPin(pin);
                s.TechnicianPinUpdatedAt = DateTime.UtcNow;
            });
            return result is IStatusCodeHttpResult { StatusCode: 404 } ? result : Results.Ok(new GenerateTechnicianPinResponse { Pin = pin });
        });
    }

    private static async Task<IResult> UpdateAsync(int id, Action<Staff> change)
    {
        await using var db = new WorkshopDbContext();
        var staff = await db.Staff.FindAsync(id);
        if (staff == null) return Results.NotFound();
        change(staff);
        await db.SaveChangesAsync();
        return Results.Ok();
    }

    private static async Task<IResult> SaveAsync(int? id, StaffUpsertDto request)
    {
        await using var db = new WorkshopDbContext();
        Staff? staff;
        if (id == null)
        {
            // "STF-001" style, as AddEditStaffWindow numbers local staff
            var last = (await db.Staff.Select(s => s.StaffNumber).ToListAsync())
                .Select(n => n.StartsWith("STF-") && int.TryParse(n[4..], out var number) ? number : 0)
                .DefaultIfEmpty(0).Max();
            staff = db.Staff.Add(new Staff { StaffNumber = $"STF-{last + 1:D3}" }).Entity;
        }
        else
        {
            staff = await db.Staff.FindAsync(id.Value);
            if (staff == null) return Results.NotFound();
        }

        staff.FirstName = request.FirstName.Trim();
        staff.LastName = request.LastName.Trim();
        staff.Email = request.Email;
        staff.PhoneNumber = request.PhoneNumber;
        staff.Username = request.Username;
        staff.Role = request.Role;
        staff.HourlyRate = request.HourlyRate;
        staff.HireDate = request.HireDate;
        staff.IsActive = request.IsActive;
        staff.CanLogin = request.CanLogin;
        await db.SaveChangesAsync();
        return Results.Ok(Mapping.StaffDetail(staff));
    }
}
