// Stand-in for the tenant API: customers, their history, and merging duplicates.
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopServer;

internal static class CustomerEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/customers", async (string? search, int? page, int? pageSize) =>
        {
            await using var db = new WorkshopDbContext();
            var term = search?.Trim();
            var size = Math.Max(1, pageSize ?? 100);
            return (await DtoMapping.CustomerSummariesAsync(db))
                .Where(c => string.IsNullOrEmpty(term) || new[] { c.FullName, c.Email, c.Phone }
                    .Any(f => f != null && f.Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size)
                .ToList();
        });

        tenant.MapGet("/customers/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            return await DetailAsync(db, id) is { } detail ? Results.Ok(detail) : Results.NotFound();
        });

        tenant.MapPost("/customers", async (CustomerUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var customer = new Customer { CreatedDate = DateTime.Now, LastVisit = DateTime.Now, IsActive = true };
            Apply(customer, request);
            db.Customers.Add(customer);
            await db.SaveChangesAsync();
            return Results.Ok(await DetailAsync(db, customer.CustomerId));
        });

        tenant.MapPut("/customers/{id:int}", async (int id, CustomerUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var customer = await db.Customers.FindAsync(id);
            if (customer == null) return Results.NotFound();
            Apply(customer, request);
            await db.SaveChangesAsync();
            return Results.Ok(await DetailAsync(db, id));
        });

        tenant.MapDelete("/customers/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var customer = await db.Customers.FindAsync(id);
            if (customer == null) return Results.NotFound();
            customer.IsActive = false;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // Active customers with the same phone number are one customer: the oldest keeps everything
        tenant.MapPost("/customers/merge-duplicates", async () =>
        {
            await using var db = new WorkshopDbContext();
            var groups = (await db.Customers.Where(c => c.IsActive).OrderBy(c => c.CustomerId).ToListAsync())
                .GroupBy(c => new string(c.PhoneNumber.Where(char.IsDigit).ToArray()))
                .Where(g => g.Key.Length > 0 && g.Count() > 1);

            var merged = 0;
            foreach (var group in groups)
            {
                var keep = group.First();
                var others = group.Skip(1).Select(c => c.CustomerId).ToList();
                foreach (var v in db.Vehicles.Where(x => others.Contains(x.CustomerId))) v.CustomerId = keep.CustomerId;
                foreach (var w in db.WorkOrders.Where(x => others.Contains(x.CustomerId))) w.CustomerId = keep.CustomerId;
                foreach (var i in db.Invoices.Where(x => others.Contains(x.CustomerId))) i.CustomerId = keep.CustomerId;
                foreach (var n in db.CustomerNotifications.Where(x => others.Contains(x.CustomerId))) n.CustomerId = keep.CustomerId;
                foreach (var i in db.VehicleIntakes.Where(x => x.CustomerId != null && others.Contains(x.CustomerId.Value))) i.CustomerId = keep.CustomerId;
                foreach (var c in group.Skip(1)) c.IsActive = false;
                merged += others.Count;
            }

            await db.SaveChangesAsync();
            return new { mergedCustomers = merged };
        });
    }

    private static void Apply(Customer customer, CustomerUpsertDto request)
    {
        customer.FirstName = request.FirstName.Trim();
        customer.LastName = request.LastName.Trim();
        customer.FullName = $"{customer.FirstName} {customer.LastName}".Trim();
        customer.Email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();
        customer.PhoneNumber = request.PhoneNumber;
        customer.Address = request.Address;
        customer.City = request.City;
        customer.Province = request.Province;
        customer.PostalCode = request.PostalCode;
        customer.Notes = request.Notes;
    }

    private static async Task<CustomerDetailDto?> DetailAsync(WorkshopDbContext db, int id)
    {
        var customer = await db.Customers.AsNoTracking()
            .Include(c => c.WorkOrders).ThenInclude(w => w.Vehicle)
            .Include(c => c.WorkOrders).ThenInclude(w => w.WorkOrderItems)
            .FirstOrDefaultAsync(c => c.CustomerId == id);
        if (customer == null) return null;
        var invoices = await db.Invoices.AsNoTracking().Include(i => i.WorkOrder).Where(i => i.CustomerId == id).ToListAsync();
        foreach (var w in customer.WorkOrders) w.Customer = customer;
        foreach (var i in invoices) i.Customer = customer;
        return Mapping.CustomerDetail(customer, invoices);
    }
}
