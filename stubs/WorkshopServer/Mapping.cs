// Stand-in for the tenant API: entities of the desktop's database in the DTO shapes the clients read.
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using static WorkshopSuite.Services.DtoMapping;

namespace WorkshopServer;

internal static class Mapping
{
    public static WorkOrderDetailDto WorkOrderDetail(WorkOrder w) => new()
    {
        WorkOrderId = w.WorkOrderId, WorkOrderNumber = w.WorkOrderNumber, CustomerId = w.CustomerId,
        CustomerName = w.Customer.FullName, CustomerEmail = w.Customer.Email, CustomerPhone = w.Customer.PhoneNumber,
        VehicleId = w.VehicleId, Vehicle = VehicleName(w.Vehicle), VehicleVin = w.Vehicle.VIN, VehiclePlate = w.Vehicle.LicensePlate,
        CreatedDate = w.CreatedDate, ScheduledDate = w.ScheduledDate, AssignedTechnicianId = w.AssignedTechnicianId,
        Status = w.Status.ToString(), Description = w.Description, CustomerConcerns = w.CustomerConcerns,
        TechnicianNotes = w.TechnicianNotes, InternalNotes = w.Notes, MileageIn = w.MileageIn, MileageOut = w.MileageOut,
        TaxRate = w.TaxRate, DiscountRate = w.DiscountRate, IsEstimate = w.IsEstimate, CustomerApproved = w.CustomerApproved,
        Items = w.WorkOrderItems.Select(Item).ToList()
    };

    public static InvoiceDetailDto InvoiceDetail(Invoice i) => new()
    {
        InvoiceId = i.InvoiceId, InvoiceNumber = i.InvoiceNumber, InvoiceDate = i.InvoiceDate, DueDate = i.DueDate,
        Status = i.Status, SubTotal = i.SubTotal, TaxRate = i.TaxRate, TaxAmount = i.TaxAmount, DiscountRate = i.DiscountRate,
        DiscountAmount = i.DiscountAmount, TotalAmount = i.TotalAmount, AmountPaid = i.AmountPaid,
        CustomerName = i.Customer.FullName, CustomerEmail = i.Customer.Email, CustomerPhone = i.Customer.PhoneNumber,
        WorkOrderId = i.WorkOrderId, WorkOrderNumber = i.WorkOrder.WorkOrderNumber, Vehicle = VehicleName(i.WorkOrder.Vehicle),
        Items = i.InvoiceItems.Select(x => new InvoiceItemDto
        {
            InvoiceItemId = x.InvoiceItemId, ItemType = x.ItemType, Description = x.Description,
            Quantity = x.Quantity, UnitPrice = x.UnitPrice, Discount = x.Discount
        }).ToList(),
        Payments = i.Payments.OrderBy(p => p.PaymentDate).Select(p => new PaymentDto
        {
            PaymentId = p.PaymentId, Amount = p.Amount, Method = p.Method.ToString(),
            PaymentDate = p.PaymentDate, ReferenceNumber = p.ReferenceNumber
        }).ToList()
    };

    public static CustomerDetailDto CustomerDetail(Customer c, IEnumerable<Invoice> invoices) => new()
    {
        CustomerId = c.CustomerId, FirstName = c.FirstName, LastName = c.LastName, Email = c.Email, Phone = c.PhoneNumber,
        Address = c.Address, City = c.City, Province = c.Province, PostalCode = c.PostalCode, Notes = c.Notes,
        CreatedDate = c.CreatedDate, LastVisit = c.WorkOrders.Max(w => (DateTime?)w.CreatedDate),
        WorkOrders = c.WorkOrders.OrderByDescending(w => w.CreatedDate).Select(WorkOrderSummary).ToList(),
        Invoices = invoices.OrderByDescending(i => i.InvoiceDate).Select(InvoiceSummary).ToList()
    };

    public static VehicleSummaryDto VehicleSummary(Vehicle v) => new()
    {
        VehicleId = v.VehicleId, CustomerId = v.CustomerId, CustomerName = v.Customer?.FullName ?? string.Empty,
        Make = v.Make, Model = v.Model, Year = v.Year, Vin = v.VIN, LicensePlate = v.LicensePlate, Color = v.Color,
        Mileage = v.Mileage, EngineType = v.EngineType, Transmission = v.Transmission, Notes = v.Notes
    };

    public static ServiceRecordDto ServiceRecord(ServiceRecord r) => new()
    {
        ServiceRecordId = r.ServiceRecordId, VehicleId = r.VehicleId, ServiceDate = r.ServiceDate, ServiceType = r.ServiceType,
        Description = r.Description, MileageAtService = r.MileageAtService, Cost = r.Cost, PerformedBy = r.PerformedBy,
        TechnicianId = r.TechnicianId, PartsUsed = r.PartsUsed, Notes = r.Notes
    };

    public static InventoryPartDetailDto PartDetail(InventoryPart p)
    {
        var detail = Part<InventoryPartDetailDto>(p);
        detail.Description = p.Description;
        detail.SupplierPartNumber = p.SupplierPartNumber;
        detail.IsActive = p.IsActive;
        return detail;
    }

    public static StaffSummaryDto StaffSummary(Staff s) => new()
    {
        StaffId = s.StaffId, StaffNumber = s.StaffNumber, FullName = s.FullName, Email = s.Email, PhoneNumber = s.PhoneNumber,
        Role = s.Role.ToString(), IsActive = s.IsActive, CanLogin = s.CanLogin, HireDate = s.HireDate, HourlyRate = s.HourlyRate
    };

    public static StaffDetailDto StaffDetail(Staff s) => new()
    {
        StaffId = s.StaffId, FirstName = s.FirstName, LastName = s.LastName, StaffNumber = s.StaffNumber, Email = s.Email,
        PhoneNumber = s.PhoneNumber, Username = s.Username, Role = s.Role, HireDate = s.HireDate, IsActive = s.IsActive,
        CanLogin = s.CanLogin, HourlyRate = s.HourlyRate
    };
}
