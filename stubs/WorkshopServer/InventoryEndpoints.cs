// Stand-in for the tenant API: inventory parts, stock movements and their history
// (the list itself is served with the local web server's endpoints).
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;

namespace WorkshopServer;

internal static class InventoryEndpoints
{
    public static void Map(RouteGroupBuilder tenant)
    {
        tenant.MapGet("/inventory/{id:int}", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var part = await db.InventoryParts.FindAsync(id);
            return part == null ? Results.NotFound() : Results.Ok(Mapping.PartDetail(part));
        });

        tenant.MapPost("/inventory", (InventoryPartUpsertDto request) => SaveAsync(null, request));

        tenant.MapPut("/inventory/{id:int}", (int id, InventoryPartUpsertDto request) => SaveAsync(id, request));

        tenant.MapPost("/inventory/{id:int}/deactivate", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            var part = await db.InventoryParts.FindAsync(id);
            if (part == null) return Results.NotFound();
            part.IsActive = false;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        tenant.MapGet("/inventory/{id:int}/history", async (int id) =>
        {
            await using var db = new WorkshopDbContext();
            return (await db.StockTransactions.AsNoTracking().Where(t => t.PartId == id).OrderByDescending(t => t.TransactionDate).ToListAsync())
                .Select(t => new StockTransactionDto
                {
                    TransactionId = t.TransactionId, PartId = t.PartId, Type = t.Type, Quantity = t.Quantity, UnitCost = t.UnitCost,
                    TransactionDate = t.TransactionDate, WorkOrderId = t.WorkOrderId, StaffId = t.StaffId,
                    Notes = t.Notes ?? string.Empty, ReferenceNumber = t.ReferenceNumber ?? string.Empty
                });
        });

        // Purchase adds stock; a removal ("Remove Stock" sends Adjustment) takes it away
        tenant.MapPost("/inventory/{id:int}/adjust", async (int id, StockAdjustmentRequest request) =>
        {
            if (request.Quantity <= 0) return Results.BadRequest("Quantity must be greater than zero.");

            await using var db = new WorkshopDbContext();
            var part = await db.InventoryParts.FindAsync(id);
            if (part == null) return Results.NotFound();

            db.StockTransactions.Add(new StockTransaction
            {
                PartId = id, Type = request.Type, Quantity = request.Quantity, UnitCost = request.UnitCost,
                TransactionDate = DateTime.Now, Notes = request.Notes, ReferenceNumber = request.ReferenceNumber
            });
            if (request.Type == TransactionType.Purchase)
            {
                part.QuantityOnHand += request.Quantity;
                part.LastRestocked = DateTime.Now;
            }
            else
            {
                part.QuantityOnHand -= request.Quantity;
            }

            await db.SaveChangesAsync();
            return Results.Ok();
        });
    }

    private static async Task<IResult> SaveAsync(int? id, InventoryPartUpsertDto request)
    {
        await using var db = new WorkshopDbContext();
        var partNumber = request.PartNumber.Trim().ToUpperInvariant();
        if (await db.InventoryParts.AnyAsync(p => p.PartNumber == partNumber && p.PartId != id))
        {
            return Results.Conflict($"Part number {partNumber} already exists.");
        }

        var part = id == null ? db.InventoryParts.Add(new InventoryPart()).Entity : await db.InventoryParts.FindAsync(id.Value);
        if (part == null) return Results.NotFound();

        part.PartNumber = partNumber;
        part.PartName = request.PartName.Trim();
        part.Description = request.Description;
        part.Category = request.Category;
        part.CostPrice = request.CostPrice;
        part.SellingPrice = request.SellingPrice;
        part.QuantityOnHand = request.QuantityOnHand;
        part.MinimumStockLevel = request.MinimumStockLevel;
        part.ReorderQuantity = request.ReorderQuantity;
        part.Location = request.Location;
        part.Supplier = request.Supplier;
        part.SupplierPartNumber = request.SupplierPartNumber;
        await db.SaveChangesAsync();
        return Results.Ok(Mapping.PartDetail(part));
    }
}
