/*
 * Runs the services behind the reports window against the in-process StandInServer, which all
 * tests in this class share through the xunit class fixture. Each test resets the shop with
 * UseShop and fills it with one customer, a completed and a booked work order, a partly paid
 * invoice and three parts. One test compares a text snapshot of the memory stores, read locally
 * and then through the tenant API. The other reads technician, inventory and parts data from the
 * local web server.
 */
using System.Globalization;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace NorveVo.Core.Tests;

/// <summary>The WPF-free services the reports window reads, as it calls them, on a small database.</summary>
public class ReportServicesTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public ReportServicesTests(StandInServer server) => _server = server;

    /// <summary>
    /// Must run after UseShop, which recreates the database with the sample staff so that sam.lee
    /// exists. OF-1's cost of 1234.5 pushes the inventory value past a thousand, and OLD-1 is
    /// inactive.
    /// </summary>
    private static void FillShop()
    {
        using var db = new WorkshopDbContext();
        var technician = db.Staff.Single(s => s.Username == "sam.lee");
        var customer = new Customer { FirstName = "Ann", LastName = "Lee", FullName = "Ann Lee", PhoneNumber = "5551234567", IsActive = true, CreatedDate = DateTime.Today.AddYears(-1), LastVisit = DateTime.Today.AddYears(-1) };
        var vehicle = new Vehicle { Customer = customer, Make = "Honda", Model = "Civic", Year = 2018, VIN = "VIN1", LicensePlate = "ABC1" };
        var completed = new WorkOrder
        {
            Customer = customer, Vehicle = vehicle, WorkOrderNumber = "WO-2026-0001", CreatedDate = DateTime.Today, CompletedDate = DateTime.Now,
            Status = WorkOrderStatus.Completed, AssignedTechnician = technician, PartsTotal = 100m, LaborTotal = 150m, TotalAmount = 250m
        };
        completed.WorkOrderItems.Add(new WorkOrderItem { ItemType = ItemType.Part, Description = "Pads", Quantity = 2, UnitPrice = 50m, Total = 100m });
        completed.WorkOrderItems.Add(new WorkOrderItem { ItemType = ItemType.Labor, Description = "Install", Quantity = 1, Total = 150m, LaborHours = 1.5m, LaborRate = 100m });
        var open = new WorkOrder { Customer = customer, Vehicle = vehicle, WorkOrderNumber = "WO-2026-0002", CreatedDate = DateTime.Today, Status = WorkOrderStatus.Booked, TotalAmount = 80m };
        var invoice = new Invoice { Customer = customer, WorkOrder = completed, InvoiceNumber = "INV-00001", InvoiceDate = DateTime.Today, TotalAmount = 250m, AmountPaid = 100m, Status = InvoiceStatus.PartiallyPaid };
        invoice.Payments.Add(new Payment { Amount = 100m, PaymentDate = DateTime.Today, Method = PaymentMethod.Cash });
        db.AddRange(open, invoice);
        db.InventoryParts.AddRange(
            new InventoryPart { PartNumber = "BP-1", PartName = "Brake pads", Category = PartCategory.Brakes, CostPrice = 20m, SellingPrice = 50m, QuantityOnHand = 3, MinimumStockLevel = 5 },
            new InventoryPart { PartNumber = "OF-1", PartName = "Oil filter", Category = PartCategory.Filters, CostPrice = 1234.5m, SellingPrice = 9m, QuantityOnHand = 2, MinimumStockLevel = 1 },
            new InventoryPart { PartNumber = "OLD-1", PartName = "Old part", CostPrice = 5m, QuantityOnHand = 9, IsActive = false });
        db.SaveChanges();
    }

    /// <summary>
    /// Flattens the four stores into one string, with work orders sorted by number, so both storage
    /// modes can be compared with a single equality. No appointments are seeded, so that store must
    /// be empty.
    /// </summary>
    private static async Task<string> SnapshotAsync()
    {
        var workOrders = await WorkOrderMemoryStore.Shared.GetAllAsync() ?? [];
        var customers = await CustomerMemoryStore.Shared.GetAllAsync() ?? [];
        var invoices = await InvoiceMemoryStore.Shared.GetAllAsync() ?? [];
        var parts = await InventoryMemoryStore.Shared.GetAllAsync() ?? [];
        Assert.Empty(await AppointmentMemoryStore.Shared.GetAllAsync() ?? []);
        return string.Join(" | ",
            string.Join(";", workOrders.OrderBy(w => w.WorkOrderNumber).Select(w => $"{w.WorkOrderNumber} {w.Status} {w.CustomerName} {w.Vehicle} {w.TotalAmount} [{string.Join(",", w.Items!.Select(i => $"{i.ItemType}:{i.Total}"))}]")),
            string.Join(";", customers.Select(c => $"{c.FullName} spent {c.TotalSpent} vehicles {c.VehicleCount} orders {c.WorkOrderCount} last {c.LastVisit:yyyy-MM-dd}")),
            string.Join(";", invoices.Select(i => $"{i.InvoiceNumber} {i.WorkOrderNumber} {i.Balance} {i.Status}")),
            string.Join(";", parts.Select(p => $"{p.PartNumber} {p.QuantityOnHand}")));
    }

    [Fact]
    public async Task MemoryStores_ReadTheSameListsLocallyAndFromTheTenantApi()
    {
        _server.UseShop();
        FillShop();

        var local = await SnapshotAsync();
        // Ann's spent 100 is her one payment, not the 250 invoice. Her last visit shows today
        // although her stored LastVisit is a year back, the balance 150 is 250 − 100, and the
        // inactive OLD-1 is absent.
        Assert.Equal(
            "WO-2026-0001 Completed Ann Lee 2018 Honda Civic 250 [Part:100,Labor:150];WO-2026-0002 Booked Ann Lee 2018 Honda Civic 80 [] | " +
            $"Ann Lee spent 100 vehicles 1 orders 2 last {DateTime.Today:yyyy-MM-dd} | INV-00001 WO-2026-0001 150 PartiallyPaid | BP-1 3;OF-1 2",
            local);

        // "Revenue by Service" (quick reports) groups the work orders' lines by their type
        var revenueByType = (await WorkOrderMemoryStore.Shared.GetAllAsync())!.SelectMany(w => w.Items!)
            .GroupBy(i => i.ItemType).ToDictionary(g => g.Key, g => g.Sum(i => i.Total));
        // Only the completed order has lines: 100 in parts and 150 in labor.
        Assert.Equal(new Dictionary<string, decimal> { ["Part"] = 100m, ["Labor"] = 150m }, revenueByType);

        var path = Path.Combine(TestAppData.NorveVoFolder, "tenant-config.json");
        // Saving and reloading a tenant configuration with UseApiStorage set switches the stores
        // to cloud API mode, which the next assertion checks.
        TenantStorageConfigStore.Save(path, new TenantStorageConfiguration { Slug = "demo", OnboardingCode = "ABC123", StorageMode = "CloudS3", UseApiStorage = true });
        await TenantStorageSyncService.Instance.UpdateConfigurationAsync(TenantStorageConfigStore.Load(path)!);
        try
        {
            Assert.True(CloudModeHelper.IsCloudApiMode());
            Assert.Equal(local, await SnapshotAsync());
        }
        finally
        {
            // Clearing the configuration in finally keeps a failed assertion from leaving later
            // tests in cloud mode.
            TenantStorageSyncService.Instance.ClearConfiguration();
        }
    }

    [Fact]
    public async Task LocalApiService_OverviewFromTheLocalWebServer()
    {
        _server.UseShop();
        FillShop();
        LocalApiService.ServerAddress = $"{_server.BaseUrl}api/";

        var technicians = await LocalApiService.GetTechnicianReportAsync();
        // Only Sam has completed work: one job, 1.5 labor hours and 250 revenue, so the average
        // ticket is 250 / 1. The second technician listed has none.
        var sam = technicians.Single(t => t.JobsCompleted > 0);
        Assert.Equal(("Sam Lee", 1, 1.5m, 250m, 250m), (sam.TechnicianName, sam.JobsCompleted, sam.LaborHours, sam.Revenue, sam.AvgTicket));
        Assert.Equal(2, technicians.Count);

        // The overview parses the currency text back, as S0 does
        var summary = await LocalApiService.GetInventorySummaryAsync();
        // 3 × 20 + 2 × 1234.5 = 2529 comes back as currency text with a dollar sign and a
        // thousands comma, which are stripped before parsing. The inactive OLD-1 adds nothing.
        Assert.Equal(3 * 20m + 2 * 1234.5m, decimal.Parse(summary.TotalValue.Replace("$", "").Replace(",", ""), CultureInfo.InvariantCulture));

        var parts = await LocalApiService.GetPartsAsync();
        // The inactive OLD-1 is left out of the parts list.
        Assert.Equal(["BP-1", "OF-1"], parts.Select(p => p.PartNumber).Order());
        Assert.Equal(PartCategory.Brakes, parts.Single(p => p.PartNumber == "BP-1").Category);
    }
}
