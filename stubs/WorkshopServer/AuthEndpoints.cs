// Stand-in for the tenant API's sign-in: any slug and onboarding code get a token that the
// other endpoints require; staff sign in against the staff in the desktop's database.
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Helpers;
using WorkshopSuite.Models;

namespace WorkshopServer;

internal static class AuthEndpoints
{
    public sealed record TenantCodeLogin(string? Slug, string? OnboardingCode);
    public sealed record StaffLogin(string Username, string Password);

    public static void Map(RouteGroupBuilder api, RouteGroupBuilder tenant)
    {
        api.MapPost("/auth/tenant-code-login", (TenantCodeLogin request, TokenStore tokens) =>
        {
            if (string.IsNullOrWhiteSpace(request.Slug) || string.IsNullOrWhiteSpace(request.OnboardingCode))
            {
                return Results.BadRequest("Slug and onboarding code are required.");
            }

            var (token, expiresAt) = tokens.Issue();
            return Results.Ok(new { accessToken = token, expiresAt });
        });

        // As LoginWindow does locally: a staff member without a password sets it at the first sign-in,
        // until an owner or manager has a password (from then on they set the others' passwords)
        tenant.MapPost("/staff/login", async (StaffLogin request) =>
        {
            await using var db = new WorkshopDbContext();
            var staff = (await db.Staff.Where(s => s.CanLogin && s.IsActive).ToListAsync())
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Username) &&
                                     s.Username.Equals(request.Username?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (staff == null || string.IsNullOrWhiteSpace(request.Password)) return Results.Unauthorized();

            if (string.IsNullOrEmpty(staff.PasswordHash))
            {
                if (await db.Staff.AnyAsync(s => s.IsActive && s.CanLogin && (s.Role == StaffRole.Owner || s.Role == StaffRole.Manager) && !string.IsNullOrEmpty(s.PasswordHash)))
                    return Results.Unauthorized();
                staff.PasswordHash = PasswordHelper.HashPassword(request.Password);
                await db.SaveChangesAsync();
            }
            else if (!PasswordHelper.VerifyPassword(request.Password, staff.PasswordHash))
            {
                return Results.Unauthorized();
            }

            return Results.Ok(new StaffLoginResult { StaffId = staff.StaffId, FullName = staff.FullName, Role = staff.Role.ToString() });
        });
    }
}
