/*
 * Exercises the report services against a SQLite database that each test deletes, recreates and
 * seeds through Shop, then fills with its own customers, work orders, invoices, parts and stock
 * transactions. Seeding runs in a context that is disposed before the static report methods are
 * called, so the reports read only committed rows. Expected figures are traced from the seeded
 * amounts. The tests also check that cancelled or inactive rows and out-of-range dates stay out of
 * the totals.
 */
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Data;

namespace NorveVo.Core.Tests;

/// <summary>The parts-and-intelligence report services, as the reports window calls them, on a database each test fills.</summary>
public class ReportDataTests
{
    /// <summary>
    /// Initialize adds the sample staff on top of the fresh schema, and tests look staff up by
    /// username, such as sam.lee and john.doe.
    /// </summary>
    private static WorkshopDbContext Shop()
    {
        var db = TestAppData.FreshDatabase();
        db.Initialize();
        return db;
    }

    /// <summary>
    /// Every job defaults to Completed. The number is "WO-" plus a 32-hex-digit GUID, cut to 12
    /// characters, so each call yields a distinct WorkOrderNumber.
    /// </summary>
    private static WorkOrder Job(Customer customer, Vehicle vehicle, decimal total, DateTime created, Staff? technician = null) =>
        new() { Customer = customer, Vehicle = vehicle, WorkOrderNumber = $"WO-{Guid.NewGuid():N}"[..12], CreatedDate = created, TotalAmount = total, AssignedTechnician = technician, Status = WorkOrderStatus.Completed };

    [Fact]
    public async Task Reports_FinancialUsageAndVin()
    {
        int workOrderId;
        using (var db = Shop())
        {
            var sam = db.Staff.Single(s => s.Username == "sam.lee");
            var customer = new Customer { FullName = "Ann Lee", PhoneNumber = "555", IsActive = true };
            var vehicle = new Vehicle { Customer = customer, Make = "Honda", Model = "Civic", Year = 2018, VIN = "VIN-1", LicensePlate = "ABC1" };
            // The main job totals 236.25 and has 1.5 labor hours, assigned to Sam. Its invoice
            // below carries three lines: parts at 2 × 50, labor at 100 and a 15 fee.
            var job = Job(customer, vehicle, 236.25m, DateTime.Today, sam);
            job.WorkOrderItems.Add(new WorkOrderItem { ItemType = ItemType.Labor, Description = "Install", Quantity = 1, LaborHours = 1.5m, Total = 150m });
            var invoice = new Invoice { Customer = customer, WorkOrder = job, InvoiceNumber = "INV-00001", InvoiceDate = DateTime.Today, TotalAmount = 236.25m };
            invoice.InvoiceItems.Add(new InvoiceItem { ItemType = InvoiceItemType.Part, Description = "Pads", Quantity = 2, UnitPrice = 50m });
            invoice.InvoiceItems.Add(new InvoiceItem { ItemType = InvoiceItemType.Labor, Description = "Install", Quantity = 1, UnitPrice = 100m });
            invoice.InvoiceItems.Add(new InvoiceItem { ItemType = InvoiceItemType.Fee, Description = "Shop fee", Quantity = 1, UnitPrice = 15m });
            // A cancelled invoice on its own Completed job, with no technician; that job's 99
            // still counts in the VIN totals.
            var archived = new Invoice { Customer = customer, WorkOrder = Job(customer, vehicle, 99m, DateTime.Today), InvoiceNumber = "INV-00002", InvoiceDate = DateTime.Today, Status = InvoiceStatus.Cancelled, TotalAmount = 99m };
            var check = Job(customer, vehicle, 40m, DateTime.Today, sam);
            check.WorkOrderItems.Add(new WorkOrderItem { ItemType = ItemType.Labor, Description = "Check", Quantity = 1, LaborHours = 1m, Total = 40m });
            var second = new Invoice { Customer = customer, WorkOrder = check, InvoiceNumber = "INV-00003", InvoiceDate = DateTime.Today, TotalAmount = 40m };
            second.InvoiceItems.Add(new InvoiceItem { ItemType = InvoiceItemType.Labor, Description = "Check", Quantity = 1, UnitPrice = 40m });
            // A cancelled work order of 999, which the VIN report leaves out.
            var cancelled = Job(customer, vehicle, 999m, DateTime.Today);
            cancelled.Status = WorkOrderStatus.Cancelled;
            var part = new InventoryPart { PartNumber = "BP-1", PartName = "Brake pads", CostPrice = 20m, SellingPrice = 50m, QuantityOnHand = 8 };
            db.AddRange(invoice, archived, second, cancelled, part);
            db.SaveChanges();
            workOrderId = job.WorkOrderId;
            // A purchase of 10 five days ago, a sale of 2 today tied to the main job, and a sale
            // of 4 forty days ago, which falls outside the 30-day usage window.
            db.StockTransactions.AddRange(
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Purchase, Quantity = 10, UnitCost = 20m, TransactionDate = DateTime.Now.AddDays(-5) },
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Sale, Quantity = 2, UnitCost = 20m, TransactionDate = DateTime.Now, WorkOrderId = workOrderId },
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Sale, Quantity = 4, UnitCost = 20m, TransactionDate = DateTime.Now.AddDays(-40) });
            db.SaveChanges();
        }

        var report = await Reports.GetFinancialReportAsync(DateTime.Today.AddDays(-1), DateTime.Today);
        var parts = report.PartsRev.Single(p => p.InvoiceNum == "INV-00001");
        // Items is 3 for the three invoice lines, PartsOnly is 2 × 50 and FeesOnly is the 15 shop
        // fee.
        Assert.Equal(("INV-00001", "Sam Lee", 3, 100m, 15m, 236.25m), (parts.InvoiceNum, parts.Tech, parts.Items, parts.PartsOnly, parts.FeesOnly, parts.Total));
        // Cost 40 matches the sale of 2 at unit cost 20 tied to this job, and Gross is 100 − 40.
        Assert.Equal((40m, 60m), (parts.Cost, parts.Gross));
        // Report-wide totals equal this invoice's figures: 40 cost, 60 gross, and 60 / 100 = 0.6.
        Assert.Equal((40m, 60m, 0.6m), (report.TotalCost, report.GrossProfit, report.GrossPct));
        var labor = report.LaborRev.Single(l => l.InvoiceNum == "INV-00001");
        // Only the labor invoice line counts here: quantity 1 as hours and 100 as the amount.
        Assert.Equal((1m, 100m), (labor.Hours, labor.Amount));
        var technician = Assert.Single(report.LaborParams);
        // Sam's two jobs give 1.5 + 1 = 2.5 productive hours from work-order items, against 1 + 1
        // = 2 invoiced labor hours. The variance is 2 − 2.5 = −0.5 and revenue is 236.25 + 40 =
        // 276.25; STF-004 is expected as his staff number.
        Assert.Equal(("STF-004", 2.5m, 2m, -0.5m, 276.25m, 2, 2), (technician.TechNum, technician.ProductiveHours, technician.InvoiceHours, technician.Variance, technician.RevenueAmount, technician.InvoicesCount, technician.JobsCount));
        // A range starting tomorrow covers no invoice, so the list is empty.
        Assert.Empty((await Reports.GetFinancialReportAsync(DateTime.Today.AddDays(1), DateTime.Today.AddDays(2))).PartsRev);

        var usage = Assert.Single(await Reports.GetUsageReportAsync(30));
        // Only moves from the last 30 days count: 10 in, 2 out, net 8. The 40-day-old sale of 4 is
        // excluded.
        Assert.Equal((10, 2, 8), (usage.QuantityIn, usage.QuantityOut, usage.Net));

        var vin = Assert.Single(await Reports.GetVinReportAsync());
        // VIN-1 has four work orders, but the cancelled 999 one is dropped, leaving 3 orders and
        // 236.25 + 99 + 40 = 375.25.
        Assert.Equal(("VIN-1", 3, 375.25m), (vin.Vin, vin.WorkOrders, vin.TotalSpent));
    }

    [Fact]
    public async Task Inventory_PartsSoldTransfersAndLocations()
    {
        using (var db = Shop())
        {
            // The pads have no QuantityOnHand set; the filter has 4 on hand at cost 3.
            var pads = new InventoryPart { PartNumber = "BP-1", PartName = "Brake pads", CostPrice = 20m, SellingPrice = 50m, Location = "Shelf A" };
            var filter = new InventoryPart { PartNumber = "OF-1", PartName = "Oil filter", CostPrice = 3m, SellingPrice = 10m, Location = "Shelf B", QuantityOnHand = 4 };
            db.InventoryParts.AddRange(pads, filter);
            db.SaveChanges();
            db.StockTransactions.AddRange(
                new StockTransaction { PartId = pads.PartId, Type = TransactionType.Sale, Quantity = 3, UnitCost = 20m, TransactionDate = DateTime.Now },
                new StockTransaction { PartId = filter.PartId, Type = TransactionType.Sale, Quantity = 5, UnitCost = 3m, TransactionDate = DateTime.Now },
                new StockTransaction { PartId = filter.PartId, Type = TransactionType.Purchase, Quantity = 9, UnitCost = 3m, TransactionDate = DateTime.Now });
            db.SaveChanges();
        }

        // Only sales produce rows, so the filter's purchase of 9 does not add a third one.
        var sold = await Inventory.GetPartsSoldAsync(DateTime.Today, DateTime.Today);
        Assert.Equal(2, sold.Count);
        var soldPads = sold.Single(r => r.Sku == "BP-1");
        // For the pads: sales 3 × 50 = 150, cost 3 × 20 = 60, gross 90, so 90/150 = 60% and 60/150
        // = 40%. The 75% is the pads' share of the 200 sold overall, counting the filter's 5 × 10
        // = 50.
        Assert.Equal((3, 150m, 60m, 90m, 60m, 40m, 75m, "Parts"), (soldPads.Qty, soldPads.WS, soldPads.BF, soldPads.Gross, soldPads.GrossPct, soldPads.BFPct, soldPads.WSPct, soldPads.Type));
        Assert.Empty(await Inventory.GetPartsSoldAsync(DateTime.Today.AddDays(1), DateTime.Today.AddDays(1)));

        // No transfer transactions are seeded, so the list comes back empty.
        Assert.Empty(await Inventory.GetTransfersAsync());

        // The lowercase "shelf b" still matches "Shelf B", and the stock value 12 is 4 on hand ×
        // cost 3.
        var shelfB = Assert.Single(await Inventory.GetLocationsReportAsync("shelf b"));
        Assert.Equal(("OF-1", 12m), (shelfB.PartNumber, shelfB.StockValue));
        // A null location returns every part, here both.
        Assert.Equal(2, (await Inventory.GetLocationsReportAsync(null)).Count);
    }

    [Fact]
    public async Task CountAudit_FlagsZeroCostAndLargeAdjustments()
    {
        using (var db = Shop())
        {
            var john = db.Staff.Single(s => s.Username == "john.doe");
            var part = new InventoryPart { PartNumber = "BP-1", PartName = "Brake pads" };
            db.InventoryParts.Add(part);
            db.SaveChanges();
            // Five moves: one in, one out and three adjustments. The adjustments are one at zero
            // cost, one of exactly LargeAdjustment units and a small one of 3. John made the
            // purchase and the zero-cost adjustment.
            db.StockTransactions.AddRange(
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Purchase, Quantity = 20, UnitCost = 5m, TransactionDate = DateTime.Now, StaffId = john.StaffId },
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Sale, Quantity = 2, UnitCost = 5m, TransactionDate = DateTime.Now },
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Adjustment, Quantity = 1, UnitCost = 0m, TransactionDate = DateTime.Now, StaffId = john.StaffId },
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Adjustment, Quantity = CountAudit.LargeAdjustment, UnitCost = 5m, TransactionDate = DateTime.Now },
                new StockTransaction { PartId = part.PartId, Type = TransactionType.Adjustment, Quantity = 3, UnitCost = 5m, TransactionDate = DateTime.Now });
            db.SaveChanges();
        }

        var audit = await CountAudit.GetCountAuditReportAsync();
        // ManualEdits counts the three adjustments. The zero-cost one and the large one are
        // flagged once each, so NeedsAttention is 2, and a quantity equal to LargeAdjustment
        // already counts as large.
        Assert.Equal((5, 1, 1, 3, 1, 1, 2), (audit.TotalRecords, audit.TotalIn, audit.TotalOut, audit.ManualEdits, audit.ZeroPriceAdjustments, audit.LargeDiscrepancies, audit.NeedsAttention));
        var owner = audit.UserBreakdown.Single(u => u.User == "John Doe");
        // John's two records include one adjustment, so ManualPct is 1 of 2 = 50, and his
        // zero-cost adjustment is the one needing review.
        Assert.Equal((2, 1, 50m, 1), (owner.Records, owner.ManualEdits, owner.ManualPct, owner.NeedsReview));
        // Order() makes the check independent of how RecentIssues is sorted.
        Assert.Equal(["Adjustment at zero cost", "Large adjustment"], audit.RecentIssues.Select(i => i.Reason).Order());
    }

    [Fact]
    public async Task CustomerIntelligence_RevenueVisitsAndReturnRate()
    {
        using (var db = Shop())
        {
            // Each car gets a fresh GUID as its VIN, so no two vehicles share one.
            Vehicle Car(Customer c) => new() { Customer = c, Make = "Honda", Model = "Civic", Year = 2018, VIN = Guid.NewGuid().ToString("N"), LicensePlate = "P" };
            var ann = new Customer { FullName = "Ann Lee", PhoneNumber = "555-1", IsActive = true };
            var bob = new Customer { FullName = "Bob Ray", PhoneNumber = "555-2", IsActive = true };
            var cid = new Customer { FullName = "Cid Roe", PhoneNumber = "555-3", IsActive = true };
            // An inactive customer, whose 900 job stays out of every figure.
            var gone = new Customer { FullName = "Old Shop", PhoneNumber = "555-4", IsActive = false };
            var annCar = Car(ann);
            // Bob's cancelled 500 order is excluded from revenue.
            var cancelled = Job(bob, Car(bob), 500m, new DateTime(2025, 4, 4));
            cancelled.Status = WorkOrderStatus.Cancelled;
            db.WorkOrders.AddRange(cancelled,
                Job(ann, annCar, 100m, new DateTime(2025, 1, 10)), Job(ann, annCar, 50m, new DateTime(2025, 6, 1)),
                Job(bob, Car(bob), 20m, new DateTime(2025, 3, 3)), Job(gone, Car(gone), 900m, new DateTime(2025, 3, 3)));
            db.Customers.Add(cid);
            db.SaveChanges();
        }

        var report = await CustomerIntelligence.GetCustomerIntelligenceAsync();
        // There are three active customers, Cid with no jobs, and revenue is 100 + 50 + 20 = 170.
        // The return rate of 0.5 fits one of the two customers with orders, Ann, coming back.
        Assert.Equal((3, 170m, 0.5m), (report.UniqueCount, report.TotalRevenue, report.ReturnRate));
        // The average divides by all three active customers, Cid included.
        Assert.Equal(170m / 3, report.AvgRevenuePerCustomer);
        var top = report.TopCustomers[0];
        // Ann's first and last seen dates come from her two job dates.
        Assert.Equal(("Ann Lee", "555-1", 150m, 2, new DateTime(2025, 1, 10), new DateTime(2025, 6, 1)), (top.Name, top.Phone, top.TotalRevenue, top.VisitCount, top.FirstSeen, top.LastSeen));
        // Cid is listed despite having no work orders, with the lowest revenue.
        Assert.Equal("Cid Roe", report.AllCustomers.OrderBy(c => c.TotalRevenue).First().Name);
    }

    [Fact]
    public async Task VehicleIntelligence_ByYearMakeModelColour()
    {
        using (var db = Shop())
        {
            var ann = new Customer { FullName = "Ann Lee", PhoneNumber = "555", IsActive = true };
            var civic = new Vehicle { Customer = ann, Make = "Honda", Model = "Civic", Year = 2018, VIN = "V1", LicensePlate = "C1", Color = "Red" };
            var accord = new Vehicle { Customer = ann, Make = "Honda", Model = "Accord", Year = 2020, VIN = "V2", LicensePlate = "A1" };
            var truck = new Vehicle { Customer = ann, Make = "Ford", Model = "F150", Year = 2015, VIN = "V3", LicensePlate = "F1" };
            // The Accord gets a completed and an InProgress order of 50 each; the truck gets only
            // a cancelled 999 order.
            var open = Job(ann, accord, 50m, DateTime.Today);
            open.Status = WorkOrderStatus.InProgress;
            var cancelled = Job(ann, truck, 999m, DateTime.Today);
            cancelled.Status = WorkOrderStatus.Cancelled;
            db.WorkOrders.AddRange(Job(ann, civic, 90m, DateTime.Today), Job(ann, accord, 50m, DateTime.Today), open, cancelled);
            db.SaveChanges();
        }

        var report = await VehicleIntelligence.GetVehicleIntelligenceAsync();
        // There are three vehicles. Revenue of 90 + 50 + 50 = 190 includes the open order and
        // leaves out the cancelled one.
        Assert.Equal((3, 190m), (report.TotalVehicles, report.TotalRevenue));
        // The truck is still listed by year even though its only order is cancelled; years come
        // back in ascending order.
        Assert.Equal([2015, 2018, 2020], report.ByYear.Select(y => y.Year));
        var honda = report.ByMake[0];
        // Three non-cancelled Honda orders give an average of 190 / 3, and Honda holds all 190 of
        // revenue, so 100 percent.
        Assert.Equal(("Honda", 2, 190m, 190m / 3, 100m), (honda.Make, honda.VehicleCount, honda.TotalRevenue, honda.AvgRoDollars, honda.RevenuePercent));
        // The Accord's 100 of 190 is 52.63, which is expected rounded to 52.6.
        Assert.Contains(report.ByModel, m => m.Make == "Honda" && m.Model == "Accord" && m.RevenuePercent == 52.6m);
        // The two vehicles without a colour are grouped as "Unknown" and listed before Red's
        // single vehicle.
        Assert.Equal(["Unknown", "Red"], report.ByColor.Select(c => c.Color));

        var insight = (await VehicleIntelligence.GetTopVehicleInsightsAsync())[0];
        // The Accord leads with 100 spent over 2 visits, one of them still InProgress.
        Assert.Equal(("2020 Honda Accord", 100m, 2, 1), (insight.Vehicle, insight.TotalSpent, insight.VisitCount, insight.OpenJobs));

        var density = await VehicleIntelligence.GetVehicleVinDensityAsync();
        // The first density entry holds 2 vehicles and 3 records, matching the two Hondas' three
        // non-cancelled orders.
        Assert.Equal((2, 3), (density[0].VehicleCount, density[0].TotalRecords));
        Assert.Contains(density[0].Models, m => m.Model == "Honda - Civic" && m.TotalRecords == 1);
    }
}
