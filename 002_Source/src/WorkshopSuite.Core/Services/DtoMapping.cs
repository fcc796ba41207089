/*
 * Converts the local database's entities into the shared DTOs. The single-object mappers only copy
 * values and read navigation properties that the caller has already loaded. WorkOrderSummary
 * reuses VehicleName and Item. CustomerSummariesAsync is the one method that queries the database:
 * it runs three separate queries and joins their results in memory by customer id.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;

namespace WorkshopSuite.Services;

/// <summary>
/// The local database's entities in the DTO shapes the tenant API returns, so that a local-mode
/// list reads the same as a cloud-mode one.
/// </summary>
public static class DtoMapping
{
    /// <summary>
    /// Joins year, make and model with spaces, so a 2018 vehicle gives "2018 &lt;make&gt;
    /// &lt;model&gt;". A null vehicle gives empty text rather than null.
    /// </summary>
    public static string VehicleName(Vehicle? v) => v == null ? string.Empty : $"{v.Year} {v.Make} {v.Model}";

    /// <summary>
    /// ItemType becomes the enum member's name, so readers of the DTO see text.
    /// </summary>
    public static WorkOrderItemDto Item(WorkOrderItem i) => new()
    {
        WorkOrderItemId = i.WorkOrderItemId, ItemType = i.ItemType.ToString(), Description = i.Description,
        Quantity = i.Quantity, UnitPrice = i.UnitPrice, Total = i.Total, Discount = i.Discount,
        LaborHours = i.LaborHours, LaborRate = i.LaborRate
    };

    /// <summary>Needs Customer, Vehicle and WorkOrderItems loaded.</summary>
    public static WorkOrderSummaryDto WorkOrderSummary(WorkOrder w) => new()
    {
        WorkOrderId = w.WorkOrderId, WorkOrderNumber = w.WorkOrderNumber, CreatedDate = w.CreatedDate,
        CompletedDate = w.CompletedDate, Status = w.Status.ToString(), CustomerName = w.Customer?.FullName ?? string.Empty,
        Vehicle = VehicleName(w.Vehicle), TotalAmount = w.TotalAmount, Items = w.WorkOrderItems.Select(Item).ToList()
    };

    /// <summary>Needs Customer and WorkOrder loaded.</summary>
    public static InvoiceSummaryDto InvoiceSummary(Invoice i) => new()
    {
        InvoiceId = i.InvoiceId, InvoiceNumber = i.InvoiceNumber, InvoiceDate = i.InvoiceDate,
        CustomerName = i.Customer?.FullName ?? string.Empty, WorkOrderId = i.WorkOrderId,
        WorkOrderNumber = i.WorkOrder?.WorkOrderNumber ?? string.Empty, TotalAmount = i.TotalAmount,
        AmountPaid = i.AmountPaid, Balance = i.Balance, Status = i.Status, IsOverdue = i.IsOverdue
    };

    /// <summary>
    /// Generic so that one body fills both InventoryPartSummaryDto and InventoryPartDetailDto. For
    /// the detail type, Description, SupplierPartNumber and IsActive keep their defaults, and the
    /// caller must set them.
    /// </summary>
    public static T Part<T>(InventoryPart p) where T : InventoryPartSummaryDto, new() => new()
    {
        PartId = p.PartId, PartNumber = p.PartNumber, PartName = p.PartName, Category = p.Category,
        QuantityOnHand = p.QuantityOnHand, MinimumStockLevel = p.MinimumStockLevel, ReorderQuantity = p.ReorderQuantity,
        CostPrice = p.CostPrice, SellingPrice = p.SellingPrice, Location = p.Location, Supplier = p.Supplier,
        CreatedDate = p.CreatedDate, LastRestocked = p.LastRestocked
    };

    /// <summary>Active customers, with the payments on their invoices, their vehicles and work orders counted.</summary>
    public static async Task<List<CustomerSummaryDto>> CustomerSummariesAsync(WorkshopDbContext db)
    {
        // Only each customer's work orders are loaded. AsNoTracking is used because the entities
        // are only read to be copied.
        var customers = await db.Customers.AsNoTracking().Include(c => c.WorkOrders).Where(c => c.IsActive)
            .OrderBy(c => c.LastName).ThenBy(c => c.FirstName).ToListAsync();
        // Sums every payment in the database, grouped by the owning invoice's customer. Payments
        // of inactive customers are summed too, but they are never looked up. A customer with no
        // payments is missing from the dictionary, so GetValueOrDefault gives 0.
        var spent = await db.Payments.GroupBy(p => p.Invoice!.CustomerId)
            .Select(g => new { CustomerId = g.Key, Amount = g.Sum(p => p.Amount) }).ToDictionaryAsync(x => x.CustomerId, x => x.Amount);
        // Counts vehicles per owner in one grouped query instead of loading them. A customer with
        // none gets 0.
        var vehicles = await db.Vehicles.GroupBy(v => v.CustomerId)
            .Select(g => new { CustomerId = g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.CustomerId, x => x.Count);

        // The cast to DateTime? makes Max over an empty work order list return null instead of
        // throwing. For work orders created on two dates, LastVisit is the later one.
        return customers.Select(c => new CustomerSummaryDto
        {
            CustomerId = c.CustomerId, FullName = c.FullName, Email = c.Email, Phone = c.PhoneNumber,
            CreatedDate = c.CreatedDate, LastVisit = c.WorkOrders.Max(w => (DateTime?)w.CreatedDate),
            TotalSpent = spent.GetValueOrDefault(c.CustomerId), VehicleCount = vehicles.GetValueOrDefault(c.CustomerId),
            WorkOrderCount = c.WorkOrders.Count
        }).ToList();
    }
}
