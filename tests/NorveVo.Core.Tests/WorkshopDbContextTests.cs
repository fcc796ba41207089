/*
 * Checks WorkshopDbContext against its SQLite file in the temporary data folder. The tests cover
 * seeding by Initialize, the login lookup of the seeded owner, what happens to dependent rows when
 * a work order or vehicle is deleted, and a grouped payment sum that the provider must translate.
 * Each test first deletes or recreates the database, then uses short-lived contexts so every check
 * reads committed rows.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace NorveVo.Core.Tests;

public class WorkshopDbContextTests
{
    [Fact]
    public void Initialize_SeedsStaffOnceOnAnEmptyDatabase()
    {
        using (var context = new WorkshopDbContext())
        {
            // Deleting first means the next Initialize sees no database.
            context.Database.EnsureDeleted();
        }

        using (var context = new WorkshopDbContext())
        {
            // Initialize returns true when it creates and seeds the file, which lands under the
            // NorveVo folder of the temporary data root.
            Assert.True(context.Initialize());
            Assert.True(File.Exists(Path.Combine(TestAppData.NorveVoFolder, "WorkshopDatabase.db")));
        }

        int seeded;
        using (var context = new WorkshopDbContext())
        {
            seeded = context.Staff.Count();
            Assert.True(seeded >= 3);
            // A second call on an existing database returns false and must not seed again, so the
            // staff count stays the same.
            Assert.False(context.Initialize());
        }

        using (var context = new WorkshopDbContext())
        {
            Assert.Equal(seeded, context.Staff.Count());
        }
    }

    [Fact]
    public void SeededOwner_IsFoundAsLoginWindowFindsUsers()
    {
        using (var context = new WorkshopDbContext())
        {
            context.Database.EnsureDeleted();
            context.Initialize();
        }

        using var db = new WorkshopDbContext();
        var owner = db.Staff.First(s => s.Role == StaffRole.Owner);

        // LoginWindow: active, login-capable staff, username compared without case
        var typed = owner.Username!.ToUpperInvariant();
        var match = db.Staff
            .Where(s => s.CanLogin && s.IsActive)
            .AsEnumerable()
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Username) &&
                                 s.Username.Equals(typed, StringComparison.OrdinalIgnoreCase));

        Assert.NotNull(match);
        Assert.Equal(StaffRole.Owner, match!.Role);
        // The seeded owner has no password hash.
        Assert.True(string.IsNullOrEmpty(match.PasswordHash));
        Assert.Equal("John Doe", match.FullName);
    }

    [Fact]
    public void DeletingWorkOrderOrVehicle_KeepsNotificationsAndCheckIns()
    {
        using (var seed = TestAppData.FreshDatabase())
        {
            var customer = new Customer { FirstName = "Ann", LastName = "Lee", FullName = "Ann Lee", PhoneNumber = "5551234567", IsActive = true };
            var vehicle = new Vehicle { Customer = customer, Make = "Honda", Model = "Civic", Year = 2018, VIN = "VIN1", LicensePlate = "ABC1" };
            var workOrder = new WorkOrder { Customer = customer, Vehicle = vehicle, WorkOrderNumber = "WO-1", CreatedDate = DateTime.Now };
            seed.CustomerNotifications.Add(new CustomerNotification { Customer = customer, WorkOrder = workOrder, Status = NotificationStatus.Pending, Message = "Ready" });
            // This intake's vehicle has no work orders, so deleting it touches only the intake.
            seed.VehicleIntakes.Add(new VehicleIntake { Customer = customer, Vehicle = new Vehicle { Customer = customer, Make = "Ford", Model = "Focus", VIN = "VIN2" } });
            seed.SaveChanges();
        }

        // WorkOrderWindow and VehicleFleetWindow delete the row without loading what points at it
        using (var context = new WorkshopDbContext())
        {
            // The work order is removed without loading its notification. The test expects the
            // database to clear the reference rather than delete the notification or fail.
            context.WorkOrders.Remove(context.WorkOrders.Include(w => w.Invoice).Single());
            context.Vehicles.Remove(context.Vehicles.Single(v => v.VIN == "VIN2"));
            context.SaveChanges();
        }

        using var check = new WorkshopDbContext();
        Assert.Null(check.CustomerNotifications.Single().WorkOrderId);
        // Both dependent rows survive with their foreign key set to null.
        Assert.Null(check.VehicleIntakes.Single().VehicleId);
    }

    [Fact]
    public async Task PaymentsSummedPerCustomer_RunOnSqlite()
    {
        using (var seed = TestAppData.FreshDatabase())
        {
            var customer = new Customer { FirstName = "Ann", LastName = "Lee", FullName = "Ann Lee", PhoneNumber = "5551234567", IsActive = true };
            var vehicle = new Vehicle { Customer = customer, Make = "Honda", Model = "Civic", Year = 2018, VIN = "VIN1", LicensePlate = "ABC1" };
            var workOrder = new WorkOrder { Customer = customer, Vehicle = vehicle, WorkOrderNumber = "WO-1", CreatedDate = DateTime.Now };
            var invoice = new Invoice { Customer = customer, WorkOrder = workOrder, InvoiceNumber = "INV-00001", TotalAmount = 200m };
            invoice.Payments.Add(new Payment { Amount = 120.50m, PaymentDate = DateTime.Now });
            invoice.Payments.Add(new Payment { Amount = 30.25m, PaymentDate = DateTime.Now });
            seed.Invoices.Add(invoice);
            seed.SaveChanges();
        }

        using var context = new WorkshopDbContext();

        // CustomerManagement: TotalSpent = sum of payments per customer (via Invoice)
        var spentByCustomer = await context.Payments
            .Include(p => p.Invoice)
            .GroupBy(p => p.Invoice!.CustomerId)
            .Select(g => new { CustomerId = g.Key, Amount = g.Sum(p => p.Amount) })
            .ToDictionaryAsync(x => x.CustomerId, x => x.Amount);

        var customerId = context.Customers.Single().CustomerId;
        Assert.Equal(150.75m, spentByCustomer[customerId]);
        // Ordering by the decimal TotalAmount is expected to run on SQLite as well.
        Assert.Equal("INV-00001", context.Invoices.OrderByDescending(i => i.TotalAmount).First().InvoiceNumber);
    }
}
