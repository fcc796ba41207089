// Stand-in for the tenant API: invoices made from work orders, and their payments.
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopServer;

internal static class InvoiceEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/invoices", async (int? count) =>
        {
            await using var db = new WorkshopDbContext();
            return (await db.Invoices.AsNoTracking().Include(i => i.Customer).Include(i => i.WorkOrder)
                .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.InvoiceId).Take(count ?? 50).ToListAsync())
                .Select(DtoMapping.InvoiceSummary);
        });

        tenant.MapGet("/invoices/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            return await LoadAsync(db, id) is { } invoice ? Results.Ok(Mapping.InvoiceDetail(invoice)) : Results.NotFound();
        });

        tenant.MapPost("/invoices", async (InvoiceUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var workOrder = await db.WorkOrders.Include(w => w.Invoice).FirstOrDefaultAsync(w => w.WorkOrderId == request.WorkOrderId);
            if (workOrder == null) return Results.BadRequest("Work order not found.");
            if (workOrder.Invoice != null) return Results.Conflict($"Work order {workOrder.WorkOrderNumber} is already invoiced.");

            var invoice = new Invoice { WorkOrderId = workOrder.WorkOrderId, CustomerId = workOrder.CustomerId };
            if (string.IsNullOrWhiteSpace(request.InvoiceNumber))
            {
                var next = (await db.Invoices.MaxAsync(i => (int?)i.InvoiceId) ?? 0) + 1;
                request.InvoiceNumber = $"INV-{next:D5}";
            }

            Apply(invoice, request);
            db.Invoices.Add(invoice);
            await db.SaveChangesAsync();
            return Results.Ok(Mapping.InvoiceDetail((await LoadAsync(db, invoice.InvoiceId))!));
        });

        tenant.MapPut("/invoices/{id:int}", async (int id, InvoiceUpsertDto request) =>
        {
            await using var db = new WorkshopDbContext();
            var invoice = await db.Invoices.Include(i => i.InvoiceItems).FirstOrDefaultAsync(i => i.InvoiceId == id);
            if (invoice == null) return Results.NotFound();
            db.InvoiceItems.RemoveRange(invoice.InvoiceItems);
            invoice.InvoiceItems.Clear();
            if (string.IsNullOrWhiteSpace(request.InvoiceNumber)) request.InvoiceNumber = invoice.InvoiceNumber;
            Apply(invoice, request);
            await db.SaveChangesAsync();
            return Results.Ok(Mapping.InvoiceDetail((await LoadAsync(db, id))!));
        });

        tenant.MapPost("/invoices/{id:int}/payments", async (int id, PaymentCreateDto request) =>
        {
            if (request.Amount <= 0) return Results.BadRequest("Payment amount must be greater than zero.");
            if (!Enum.TryParse<PaymentMethod>(request.Method, true, out var method)) return Results.BadRequest($"Unknown payment method {request.Method}.");

            await using var db = new WorkshopDbContext();
            var invoice = await db.Invoices.FindAsync(id);
            if (invoice == null) return Results.NotFound();

            db.Payments.Add(new Payment
            {
                InvoiceId = id, Amount = request.Amount, Method = method, PaymentDate = request.PaymentDate,
                ReferenceNumber = request.Reference, Notes = request.Notes
            });
            invoice.AmountPaid += request.Amount;
            invoice.Status = invoice.AmountPaid >= invoice.TotalAmount ? InvoiceStatus.Paid : InvoiceStatus.PartiallyPaid;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        tenant.MapPost("/invoices/{id:int}/archive", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var invoice = await db.Invoices.FindAsync(id);
            if (invoice == null) return Results.NotFound();
            invoice.Status = InvoiceStatus.Cancelled;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        tenant.MapDelete("/invoices/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var invoice = await db.Invoices.Include(i => i.InvoiceItems).Include(i => i.Payments).FirstOrDefaultAsync(i => i.InvoiceId == id);
            if (invoice == null) return Results.NotFound();
            if (invoice.Status != InvoiceStatus.Draft || invoice.Payments.Count > 0)
            {
                return Results.Conflict("Only draft invoices without payments can be deleted.");
            }

            db.InvoiceItems.RemoveRange(invoice.InvoiceItems);
            db.Invoices.Remove(invoice);
            await db.SaveChangesAsync();
            return Results.Ok();
        });
    }

    private static Task<Invoice?> LoadAsync(WorkshopDbContext db, int id) =>
        db.Invoices.AsNoTracking().Include(i => i.Customer).Include(i => i.WorkOrder).ThenInclude(w => w.Vehicle)
            .Include(i => i.InvoiceItems).Include(i => i.Payments).FirstOrDefaultAsync(i => i.InvoiceId == id);

    /// <summary>Copies the request and computes the totals: lines are quantity × price − discount, rates are fractions.</summary>
    private static void Apply(Invoice invoice, InvoiceUpsertDto request)
    {
        invoice.InvoiceNumber = request.InvoiceNumber;
        invoice.InvoiceDate = request.InvoiceDate;
        invoice.DueDate = request.DueDate;
        invoice.Status = Enum.TryParse<InvoiceStatus>(request.Status, true, out var status) ? status : InvoiceStatus.Draft;
        invoice.TaxRate = request.TaxRate;
        invoice.DiscountRate = request.DiscountRate;
        invoice.Notes = request.Notes;
        invoice.PaymentTerms = request.PaymentTerms;
        foreach (var item in request.Items)
        {
            invoice.InvoiceItems.Add(new InvoiceItem
            {
                ItemType = Enum.TryParse<InvoiceItemType>(item.ItemType, true, out var type) ? type : InvoiceItemType.Part,
                Description = item.Description, Quantity = (int)item.Quantity, UnitPrice = item.UnitPrice, Discount = item.Discount
            });
        }

        invoice.SubTotal = invoice.InvoiceItems.Sum(i => i.LineTotal);
        invoice.TaxAmount = invoice.SubTotal * invoice.TaxRate;
        invoice.DiscountAmount = invoice.SubTotal * invoice.DiscountRate;
        invoice.TotalAmount = invoice.SubTotal + invoice.TaxAmount - invoice.DiscountAmount;
    }
}
