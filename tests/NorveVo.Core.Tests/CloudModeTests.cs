using System.Net;
using System.Text.Json;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Core.Security;
using WorkshopSuite.Core.Services;
using WorkshopSuite.Helpers;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace NorveVo.Core.Tests;

/// <summary>The cloud-mode jobs, through TenantApiClient as the windows call it, against the server stand-in.</summary>
public class CloudModeTests : IClassFixture<StandInServer>
{
    private readonly StandInServer _server;

    public CloudModeTests(StandInServer server) => _server = server;

    /// <summary>
    /// Creates Ann Lee and a 2018 Honda Civic whose VIN and plate are sent in lower case, and
    /// returns the ids the server assigned. The phone can be overridden, so a second call with a
    /// differently formatted number makes a duplicate customer for the merge check.
    /// </summary>
    private static async Task<(int CustomerId, int VehicleId)> CreateCustomerWithVehicleAsync(TenantApiClient api, string phone = "5551234567")
    {
        var customer = await api.CreateCustomerAsync(new CustomerUpsertDto { FirstName = "Ann", LastName = "Lee", Email = "ann@example.com", PhoneNumber = phone });
        var vehicles = await api.CreateVehicleAsync(new VehicleUpsertDto { CustomerId = customer.CustomerId, Make = "Honda", Model = "Civic", Year = 2018, VIN = "2hgfc2f59jh000001", LicensePlate = "abc123" });
        return (customer.CustomerId, vehicles.VehicleId);
    }

    /// <summary>
    /// Books a work order at 5% tax with a part line of 2 × 50 = 100 and a labour line whose total
    /// comes from 1.5 hours × 100 = 150 rather than its quantity × unit price of 100. Tests
    /// therefore expect 250 before tax and 262.5 after.
    /// </summary>
    private static Task<int> CreateWorkOrderAsync(TenantApiClient api, int customerId, int vehicleId, int? technicianId = null) =>
        api.CreateWorkOrderAsync(new TenantApiClient.WorkOrderUpsertDto
        {
            CustomerId = customerId, VehicleId = vehicleId, Status = "Booked", TaxRate = 0.05m, AssignedTechnicianId = technicianId,
            Description = "Front brakes",
            Items =
            [
                new TenantApiClient.WorkOrderItemUpsertDto { ItemType = "Part", Description = "Brake pads", Quantity = 2, UnitPrice = 50m },
                new TenantApiClient.WorkOrderItemUpsertDto { ItemType = "Labor", Description = "Install", Quantity = 1, UnitPrice = 100m, LaborHours = 1.5m, LaborRate = 100m }
            ]
        });

    [Fact]
    public async Task StaffSignIn_TenantCodeThenStaffPassword()
    {
        _server.UseShop();
        using var api = new TenantApiClient();

        // First sign-in sets the password, as LoginWindow does locally; the username is matched without case
        var owner = await api.LoginStaffAsync("JOHN.DOE", "Garage#1");
        Assert.Equal("Owner", owner.Role);
        Assert.Equal("John Doe", owner.FullName);
        // A second sign-in with the same password returns the same staff member, so the first call
        // must have stored it.
        Assert.Equal(owner.StaffId, (await api.LoginStaffAsync("john.doe", "Garage#1")).StaffId);

        // Once the password is set, a wrong one is answered 401. The client surfaces this as an
        // HttpRequestException carrying the status code.
        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginStaffAsync("john.doe", "guess"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        // Once an owner has a password, an account without one is not claimed by whoever signs in first
        var unset = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginStaffAsync("sam.lee", "Taken#1"));
        Assert.Equal(HttpStatusCode.Unauthorized, unset.StatusCode);

        // A bare HttpClient carries none of the credentials TenantApiClient gained by signing in,
        // so the staff list must refuse it with 401.
        using var anonymous = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync($"{_server.BaseUrl}api/staff")).StatusCode);
    }

    [Fact]
    public async Task PrimaryAddressTimesOut_FallbackAddressAnswers()
    {
        _server.UseShop();
        var silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); // takes connections, never answers
        silent.Start();
        try
        {
            TestConfig.SetAppSetting("TenantRegistry.BaseUrl", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
            TestConfig.SetAppSetting("TenantRegistry.FallbackBaseUrl", _server.BaseUrl);
            TestConfig.SetAppSetting("TenantRegistry.TimeoutSeconds", "5");
            using var api = new TenantApiClient();
            Assert.Equal("Owner", (await api.LoginStaffAsync("john.doe", "Garage#1")).Role);
        }
        finally
        {
            // The app settings are shared by later tests, so the fallback is cleared and the
            // timeout set to 15 seconds before the listener is stopped.
            TestConfig.SetAppSetting("TenantRegistry.FallbackBaseUrl", string.Empty);
            TestConfig.SetAppSetting("TenantRegistry.TimeoutSeconds", "15");
            silent.Stop();
        }
    }

    [Fact]
    public async Task DashboardSummaryAndCompanySettings()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);
        var workOrderId = await CreateWorkOrderAsync(api, customerId, vehicleId);
        // Moving the only work order to AwaitingApproval makes it count both as an active order
        // and as a pending approval in the summary.
        await api.UpdateWorkOrderStatusAsync(workOrderId, "AwaitingApproval", null, false);

        var summary = await api.GetDashboardSummaryAsync();
        Assert.Equal(1, summary.ActiveCustomers);
        Assert.Equal(1, summary.ActiveWorkOrders);
        Assert.Equal(1, summary.PendingApprovals);
        // This test creates no staff, so the two active technicians come from the shop UseShop set
        // up.
        Assert.Equal(2, summary.TotalActiveTechs);
        Assert.Equal("Ann Lee", Assert.Single(summary.JobBoard).CustomerName);

        Assert.Equal("Lee Auto Works", (await api.GetCompanySettingsAsync()).CompanyName);
        // The logo travels as a base64 string. Reading CompanySettings straight from
        // WorkshopDbContext afterwards shows the change landed in the database the test opens.
        await api.UpdateCompanySettingsAsync(new CompanySettingsDto { CompanyName = "Lee Brakes", LogoBase64 = "iVBORw0KGgo=" });
        using var db = new WorkshopDbContext();
        var stored = db.CompanySettings.Single();
        Assert.Equal("Lee Brakes", stored.CompanyName);
        Assert.Equal("iVBORw0KGgo=", stored.LogoBase64);
    }

    [Fact]
    public async Task CustomersVehiclesAndServiceRecords()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);

        // The search ignores case: the upper-case email fragment still finds Ann, along with her
        // one vehicle.
        var found = Assert.Single(await api.GetCustomersAsync("ann@EXAMPLE"));
        Assert.Equal("Ann Lee", found.FullName);
        Assert.Equal(1, found.VehicleCount);

        await api.UpdateCustomerAsync(customerId, new CustomerUpsertDto { FirstName = "Ann", LastName = "Lee-Smith", Email = "ann@example.com", PhoneNumber = "5551234567", City = "Calgary" });
        var detail = await api.GetCustomerAsync(customerId);
        Assert.Equal("Lee-Smith", detail.LastName);
        Assert.Equal("Calgary", detail.City);

        // The same phone number twice: the newer customer is merged into the older one with its vehicle
        var (duplicateId, duplicateVehicleId) = await CreateCustomerWithVehicleAsync(api, "(555) 123-4567");
        // The two phone numbers differ only in formatting, yet exactly one merge is reported. The
        // original customer then owns both Civics, and the formatted number is no longer found
        // because its customer was merged away.
        Assert.Equal(1, await api.MergeCustomerDuplicatesAsync());
        Assert.Equal(2, (await api.GetVehiclesAsync(customerId)).Count);
        Assert.Empty(await api.GetCustomersAsync("555) 123"));

        // After the merge both vehicles share one VIN, so the predicate picks out the original.
        // The VIN created in lower case is found by its upper-case form, and the plate comes back
        // upper case.
        var vehicle = Assert.Single(await api.GetVehiclesAsync(customerId, "2HGFC2F59JH000001"), v => v.VehicleId == vehicleId);
        Assert.Equal("ABC123", vehicle.LicensePlate);
        // The model becomes Accord, so a lower-case search for accord finds exactly this vehicle,
        // since the merged one is still a Civic.
        await api.UpdateVehicleAsync(vehicleId, new VehicleUpsertDto { CustomerId = customerId, Make = "Honda", Model = "Accord", Year = 2019, VIN = "2HGFC2F59JH000001", Mileage = 42000 });
        Assert.Equal("Accord", (await api.GetVehiclesAsync(customerId, "accord")).Single().Model);

        var service = await api.CreateServiceRecordAsync(vehicleId, new ServiceRecordUpsertDto { ServiceDate = new DateTime(2025, 3, 1), ServiceType = "Oil", Description = "Oil change", Cost = 80m });
        // Editing the record's date to 2 March also moves the vehicle's LastServiceDate. The test
        // checks this directly in the database.
        await api.UpdateServiceRecordAsync(vehicleId, service.ServiceRecordId, new ServiceRecordUpsertDto { ServiceDate = new DateTime(2025, 3, 2), ServiceType = "Oil", Description = "Oil and filter", Cost = 95m });
        var records = await api.GetServiceRecordsAsync(vehicleId);
        Assert.Equal("Oil and filter", Assert.Single(records).Description);
        using (var db = new WorkshopDbContext())
        {
            Assert.Equal(new DateTime(2025, 3, 2), db.Vehicles.Find(vehicleId)!.LastServiceDate);
        }

        await api.DeleteServiceRecordAsync(vehicleId, service.ServiceRecordId);
        Assert.Empty(await api.GetServiceRecordsAsync(vehicleId));
        // Deleting the vehicle that came with the merged duplicate leaves the customer with only
        // the original.
        await api.DeleteVehicleAsync(duplicateVehicleId);
        Assert.Single(await api.GetVehiclesAsync(customerId));

        // Once deleted, the customer no longer appears in a search by its new last name.
        await api.DeleteCustomerAsync(customerId);
        Assert.Empty(await api.GetCustomersAsync("Lee-Smith"));
    }

    [Fact]
    public async Task WorkOrders_CreateReadSearchStatusCancelDelete()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);
        var workOrderId = await CreateWorkOrderAsync(api, customerId, vehicleId);

        var detail = await api.GetWorkOrderAsync(workOrderId);
        // Work order numbers carry a WO- prefix. The labour line totals 150 from hours × rate, as
        // set up in CreateWorkOrderAsync.
        Assert.StartsWith("WO-", detail.WorkOrderNumber);
        Assert.Equal(2, detail.Items.Count);
        Assert.Equal(150m, detail.Items.Single(i => i.ItemType == "Labor").Total);
        using (var db = new WorkshopDbContext())
        {
            var stored = db.WorkOrders.Find(workOrderId)!;
            // Stored totals are parts 100 and labour 150; the 250 sum plus 5% tax of 12.5 gives
            // 262.5.
            Assert.Equal((100m, 150m, 262.5m), (stored.PartsTotal, stored.LaborTotal, stored.TotalAmount));
        }

        Assert.Single(await api.SearchWorkOrdersAsync(status: "Booked"));
        Assert.Empty(await api.SearchWorkOrdersAsync(status: "Completed"));
        // Free-text search also matches the vehicle model, without regard to case.
        Assert.Single(await api.SearchWorkOrdersAsync(search: "civic"));

        // Staff 1 moves the order to Ready with the last argument true. That queues one pending
        // customer message naming the vehicle by year, make and model.
        await api.UpdateWorkOrderStatusAsync(workOrderId, "Ready", 1, true);
        var queued = Assert.Single(await api.GetPendingNotificationsAsync());
        Assert.Contains("2018 Honda Civic is ready for pickup", queued.Message);
        using (var db = new WorkshopDbContext())
        {
            // Exactly one history row exists, for this change only. It records the old and new
            // status and staff 1 as the one who made it.
            var history = db.WorkOrderStatusHistory.Single();
            Assert.Equal((WorkOrderStatus.Booked, WorkOrderStatus.Ready, 1), (history.OldStatus, history.NewStatus, history.ChangedByStaffId));
        }

        await api.CancelWorkOrderAsync(workOrderId);
        Assert.Equal("Cancelled", (await api.GetWorkOrderAsync(workOrderId)).Status);

        var completedId = await CreateWorkOrderAsync(api, customerId, vehicleId);
        await api.UpdateWorkOrderStatusAsync(completedId, "Completed", 1, false);
        // A completed order can no longer be cancelled, and the server answers 409 Conflict.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.CancelWorkOrderAsync(completedId));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);

        // The cancelled order can still be deleted, after which fetching it fails.
        await api.DeleteWorkOrderAsync(workOrderId);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetWorkOrderAsync(workOrderId));
    }

    [Fact]
    public async Task Notifications_PendingEditSendCancel()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);
        // Two Ready changes with the last argument true queue two pending notifications for the
        // same customer.
        await api.UpdateWorkOrderStatusAsync(await CreateWorkOrderAsync(api, customerId, vehicleId), "Ready", 1, true);
        await api.UpdateWorkOrderStatusAsync(await CreateWorkOrderAsync(api, customerId, vehicleId), "Ready", 1, true);

        var pending = await api.GetPendingNotificationsAsync();
        Assert.Equal(2, pending.Count);
        // Editing the text keeps the notification pending and first in the list.
        await api.UpdateNotificationMessageAsync(pending[0].NotificationId, "Your car is ready.");
        Assert.Equal("Your car is ready.", (await api.GetPendingNotificationsAsync())[0].Message);

        // SMS is disabled in the stand-in's settings: the send is refused and the notification marked failed
        await Assert.ThrowsAsync<HttpRequestException>(() => api.SendNotificationAsync(pending[0].NotificationId, 1));
        // Cancelling the second one also takes it out of the pending list. Both notifications end
        // with a final status, which the test reads back from the database.
        await api.CancelNotificationAsync(pending[1].NotificationId, 1);

        Assert.Empty(await api.GetPendingNotificationsAsync());
        using var db = new WorkshopDbContext();
        Assert.Equal(NotificationStatus.Failed, db.CustomerNotifications.Find(pending[0].NotificationId)!.Status);
        Assert.Equal(NotificationStatus.Cancelled, db.CustomerNotifications.Find(pending[1].NotificationId)!.Status);
    }

    [Fact]
    public async Task Inventory_CreateAdjustHistoryDeactivate()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var part = await api.CreateInventoryPartAsync(new InventoryPartUpsertDto
        {
            PartNumber = "bp-100", PartName = "Brake pads", Category = PartCategory.Brakes, CostPrice = 20m, SellingPrice = 50m,
            QuantityOnHand = 10, MinimumStockLevel = 4
        });
        // The part number sent as bp-100 is stored upper case, and a second part with the same
        // number is refused with 409.
        Assert.Equal("BP-100", part.PartNumber);
        var duplicate = await Assert.ThrowsAsync<HttpRequestException>(() => api.CreateInventoryPartAsync(new InventoryPartUpsertDto { PartNumber = "BP-100", PartName = "Copy" }));
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);

        await api.AdjustStockAsync(part.PartId, new StockAdjustmentRequest { Type = TransactionType.Purchase, Quantity = 5, UnitCost = 20m });
        // Stock goes 10 + 5 bought = 15. The adjustment of 12 with the note Remove Stock is then
        // subtracted, leaving the 3 asserted below.
        await api.AdjustStockAsync(part.PartId, new StockAdjustmentRequest { Type = TransactionType.Adjustment, Quantity = 12, UnitCost = 20m, Notes = "Remove Stock" });
        var stored = await api.GetInventoryPartAsync(part.PartId);
        Assert.Equal(3, stored.QuantityOnHand);
        Assert.NotNull(stored.LastRestocked);

        var history = await api.GetStockHistoryAsync(part.PartId);
        // History lists the newest movement first and has no entry for the opening quantity of 10.
        Assert.Equal([TransactionType.Adjustment, TransactionType.Purchase], history.Select(t => t.Type));

        // A deactivated part is kept and flagged inactive, but it drops out of the inventory
        // search.
        await api.DeactivateInventoryPartAsync(part.PartId);
        Assert.False((await api.GetInventoryPartAsync(part.PartId)).IsActive);
        Assert.Empty(await api.GetInventoryAsync(search: "brake"));
    }

    [Fact]
    public async Task Invoices_PaymentsArchiveDelete_AndFinancialReports()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);
        // Technician 4 is assigned so that the technician report below finds someone with a
        // completed job.
        var workOrderId = await CreateWorkOrderAsync(api, customerId, vehicleId, technicianId: 4);
        await api.UpdateWorkOrderStatusAsync(workOrderId, "Completed", 1, false);

        var invoice = await api.CreateInvoiceAsync(new InvoiceUpsertDto
        {
            WorkOrderId = workOrderId, InvoiceDate = DateTime.Today, Status = "Draft", TaxRate = 0.05m,
            Items =
            [
                new InvoiceItemUpsertDto { ItemType = "Part", Description = "Brake pads", Quantity = 2, UnitPrice = 50m },
                new InvoiceItemUpsertDto { ItemType = "Labor", Description = "Install", Quantity = 1, UnitPrice = 100m, Discount = 10m }
            ]
        });
        // Invoice numbering starts at INV-00001. Totals are parts 2 × 50 = 100 and labour 100 less
        // a 10 discount = 90, giving a subtotal of 190, 5% tax of 9.5 and a total of 199.5.
        Assert.Equal("INV-00001", invoice.InvoiceNumber);
        Assert.Equal((190m, 9.5m, 199.5m), (invoice.SubTotal, invoice.TaxAmount, invoice.TotalAmount));
        // A second invoice for the same work order is refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.CreateInvoiceAsync(new InvoiceUpsertDto { WorkOrderId = workOrderId, Status = "Draft" }));

        // Paying 100 of 199.5 leaves the invoice PartiallyPaid. The payment's Reference comes back
        // as ReferenceNumber.
        await api.RecordInvoicePaymentAsync(invoice.InvoiceId, new PaymentCreateDto { Amount = 100m, Method = "Cheque", PaymentDate = DateTime.Now, Reference = "CHQ-7" });
        var partly = await api.GetInvoiceAsync(invoice.InvoiceId);
        Assert.Equal((100m, InvoiceStatus.PartiallyPaid), (partly.AmountPaid, partly.Status));
        Assert.Equal("CHQ-7", Assert.Single(partly.Payments).ReferenceNumber);
        // The remaining 99.5 brings the amount paid to 199.5, equal to the total, so the status
        // becomes Paid.
        await api.RecordInvoicePaymentAsync(invoice.InvoiceId, new PaymentCreateDto { Amount = 99.5m, Method = "Cash", PaymentDate = DateTime.Now });
        Assert.Equal(InvoiceStatus.Paid, (await api.GetInvoiceAsync(invoice.InvoiceId)).Status);

        var overview = await api.GetFinancialOverviewAsync();
        // Today's revenue equals the paid invoice's 199.5, while the monthly figure equals the
        // completed work order's 262.5.
        Assert.Equal(199.5m, overview.TodaysRevenue);
        Assert.Equal(262.5m, overview.MonthlyRevenue);

        // The day report keys its period as yyyy-MM-dd and counts the one completed work order
        // with parts 100, labour 150 and a 262.5 total.
        var day = Assert.Single(await api.GetFinancialReportAsync(DateTime.Today, DateTime.Today.AddDays(1), "Day"));
        Assert.Equal((DateTime.Today.ToString("yyyy-MM-dd"), 1, 100m, 150m, 262.5m), (day.Period, day.WorkOrderCount, day.PartsRevenue, day.LaborRevenue, day.TotalRevenue));
        // Grouping by Month gives a yyyy-MM period, and a range starting tomorrow yields no rows.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM"), Assert.Single(await api.GetFinancialReportAsync(DateTime.Today, DateTime.Today.AddDays(1), "Month")).Period);
        Assert.Empty(await api.GetFinancialReportAsync(DateTime.Today.AddDays(1), DateTime.Today.AddDays(2), "Day"));
        // Only technician 4, reported as Sam Lee, completed a job. The report credits the order's
        // 1.5 labour hours and its full 262.5.
        var technician = (await api.GetTechnicianReportAsync(DateTime.Today, DateTime.Today.AddDays(1))).Single(t => t.JobsCompleted > 0);
        Assert.Equal(("Sam Lee", 1.5m, 262.5m), (technician.TechnicianName, technician.LaborHours, technician.Revenue));

        // A paid invoice is archived, not deleted; an unpaid draft can be deleted
        await Assert.ThrowsAsync<HttpRequestException>(() => api.DeleteInvoiceAsync(invoice.InvoiceId));
        // Archiving the paid invoice sets its status to Cancelled.
        await api.ArchiveInvoiceAsync(invoice.InvoiceId);
        Assert.Equal(InvoiceStatus.Cancelled, (await api.GetInvoiceAsync(invoice.InvoiceId)).Status);
        // A draft on a new work order, with no payment recorded, can be deleted, and fetching it
        // afterwards fails.
        var draft = await api.CreateInvoiceAsync(new InvoiceUpsertDto { WorkOrderId = await CreateWorkOrderAsync(api, customerId, vehicleId), InvoiceDate = DateTime.Today, Status = "Draft" });
        await api.DeleteInvoiceAsync(draft.InvoiceId);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetInvoiceAsync(draft.InvoiceId));
    }

    [Fact]
    public async Task Staff_CreateUpdatePasswordPinActivation()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var created = await api.CreateStaffAsync(new StaffUpsertDto
        {
            FirstName = "Kim", LastName = "Park", Role = StaffRole.Technician, Username = "kim.park", HourlyRate = 30m,
            HireDate = DateTime.Today, IsActive = true, CanLogin = true
        });
        // The new member gets STF-006 as the next staff number in the shop UseShop set up.
        Assert.Equal("STF-006", created.StaffNumber);

        await api.UpdateStaffAsync(created.StaffId, new StaffUpsertDto
        {
            FirstName = "Kim", LastName = "Park", Role = StaffRole.SeniorTechnician, Username = "kim.park", HourlyRate = 38m,
            HireDate = DateTime.Today, IsActive = true, CanLogin = true
        });
        // The promotion and the 38 rate are read back through the detail call.
        Assert.Equal((StaffRole.SeniorTechnician, 38m), ((await api.GetStaffDetailAsync(created.StaffId)).Role, (await api.GetStaffDetailAsync(created.StaffId)).HourlyRate));

        // After the password is set through the API, the new member can sign in with it.
        await api.SetStaffPasswordAsync(created.StaffId, "Kim#2025");
        Assert.Equal(created.StaffId, (await api.LoginStaffAsync("kim.park", "Kim#2025")).StaffId);

        // The PIN is returned in plain form. The test checks it against the hash and salt stored
        // on the staff row.
        var pin = await api.GenerateTechnicianPinAsync(created.StaffId);
        using (var db = new WorkshopDbContext())
        {
            var stored = db.Staff.Find(created.StaffId)!;
            Assert.True(TechnicianPinHelper.VerifyPin(pin, stored.TechnicianPinHash!, stored.TechnicianPinSalt!));
        }

        // Deactivation hides the member from the active list and blocks sign-in. Activation puts
        // the member back on the list.
        await api.DeactivateStaffAsync(created.StaffId);
        Assert.DoesNotContain(await api.GetStaffAsync(status: "active"), s => s.StaffId == created.StaffId);
        await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginStaffAsync("kim.park", "Kim#2025"));
        await api.ActivateStaffAsync(created.StaffId);
        Assert.Contains(await api.GetStaffAsync(status: "active"), s => s.StaffId == created.StaffId);
    }

    [Fact]
    public async Task CheckIns_TodayPhotosAndProcessing()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);
        // A seven-byte file is placed in the IntakePhotos folder, where the photo row below refers
        // to it by name.
        var photoFolder = Path.Combine(TestAppData.NorveVoFolder, "IntakePhotos");
        Directory.CreateDirectory(photoFolder);
        File.WriteAllBytes(Path.Combine(photoFolder, "dash.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3]);
        int intakeId;
        using (var db = new WorkshopDbContext())
        {
            // As the kiosk check-in form writes them
            var intake = new VehicleIntake
            {
                CustomerId = customerId, VehicleId = vehicleId, SubmittedAt = DateTime.Now, Status = IntakeStatus.Pending,
                CustomerFullName = "Ann Lee", VehicleDisplayName = "2018 Honda Civic", PhoneNumber = "5551234567",
                ComplaintDescription = "Grinding when braking", ServiceRequested = "Brakes", UrgencyLevel = "High"
            };
            db.VehicleIntakes.Add(intake);
            // An intake from three days ago must stay out of today's list.
            db.VehicleIntakes.Add(new VehicleIntake { SubmittedAt = DateTime.Now.AddDays(-3), CustomerFullName = "Old", ComplaintDescription = "x", UrgencyLevel = "Low" });
            // The first SaveChanges gives the intake its IntakeId, which the photo row needs
            // before the second save.
            db.SaveChanges();
            intakeId = intake.IntakeId;
            db.VehicleIntakePhotos.Add(new VehicleIntakePhoto { IntakeId = intakeId, FileName = "dash.jpg" });
            db.SaveChanges();
        }

        var today = Assert.Single(await api.GetTodaysIntakesAsync(DateTime.Today));
        Assert.Equal(("Ann Lee", IntakeStatus.Pending), (today.CustomerFullName, today.Status));
        var photo = Assert.Single(await api.GetIntakePhotosAsync(intakeId));
        // The .jpg file name is served as image/jpeg, and all seven bytes come back through the
        // API.
        Assert.Equal("image/jpeg", photo.ContentType);
        Assert.Equal(7, (await api.GetIntakePhotoBytesAsync(intakeId, photo.PhotoId)).Length);

        // Processing with status Booked turns the intake into a work order on the intake's
        // vehicle. The requested service becomes its Description and the complaint its
        // CustomerConcerns.
        var workOrderId = await api.ProcessIntakeAsync(intakeId, null, "Booked", today.ServiceRequested, today.ComplaintDescription);
        var workOrder = await api.GetWorkOrderAsync(workOrderId!.Value);
        Assert.Equal(("Booked", "Brakes", "Grinding when braking", vehicleId), (workOrder.Status, workOrder.Description, workOrder.CustomerConcerns, workOrder.VehicleId));
        // The intake is then marked Processed but still appears in today's list.
        Assert.Equal(IntakeStatus.Processed, Assert.Single(await api.GetTodaysIntakesAsync(DateTime.Today)).Status);
    }

    [Fact]
    public async Task LicenceCheck_RegistryRefuses_MonitorReportsInactive()
    {
        // UseShop returns the shop's slug, which together with the onboarding code ABC123 is sent
        // to the registry.
        var slug = _server.UseShop();

        using var registry = new CloudTenantRegistryClient();
        var resolved = await registry.ResolveTenantAsync(slug, "ABC123");
        Assert.NotNull(resolved);
        // The registry does resolve the tenant, but reports it inactive.
        Assert.False(resolved!.IsActive);

        using var monitor = new TenantStatusMonitor();
        // The monitor reaches the same verdict. It writes the Suspended and Unpaid states into
        // CompanySettings, which the test reads back.
        var snapshot = await monitor.CheckAsync();
        Assert.NotNull(snapshot);
        Assert.False(snapshot!.IsActive);
        using var db = new WorkshopDbContext();
        var settings = db.CompanySettings.Single();
        Assert.Equal(("Suspended", "Unpaid"), (settings.TenantStatus, settings.TenantBillingStatus));
    }

    [Fact]
    public async Task Realtime_StatusChangeReachesSignalRService()
    {
        _server.UseShop();
        using var api = new TenantApiClient();
        var (customerId, vehicleId) = await CreateCustomerWithVehicleAsync(api);
        var workOrderId = await CreateWorkOrderAsync(api, customerId, vehicleId);

        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the SignalR
        // callback. TrySetResult ignores any later event.
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var realtime = new SignalRService($"{_server.BaseUrl}workshophub");
        // The handler is attached before StartAsync, so an event arriving right after the
        // connection opens is not lost.
        realtime.OnWorkOrderStatusChanged += payload => received.TrySetResult(payload);
        await realtime.StartAsync();
        Assert.True(realtime.IsConnected);

        await api.UpdateWorkOrderStatusAsync(workOrderId, "InProgress", 1, false);
        // The status change through the API must push an event carrying status, customerName and
        // workOrderNumber. The 10-second wait turns a missing event into a failure instead of a
        // hang.
        var payload = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("InProgress", payload.GetProperty("status").GetString());
        Assert.Equal("Ann Lee", payload.GetProperty("customerName").GetString());
        Assert.StartsWith("WO-", payload.GetProperty("workOrderNumber").GetString());
    }
}
