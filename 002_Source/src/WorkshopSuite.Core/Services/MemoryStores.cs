/*
 * Loads the summary lists the reports read, choosing the source anew on every call. GetAllAsync
 * asks CloudModeHelper for the mode, then opens either a TenantApiClient or a WorkshopDbContext,
 * passes it to the matching abstract load and disposes it once that load has been awaited. Each
 * subclass supplies both loads for one summary type behind a static Shared instance. No store
 * keeps fields, so nothing is cached between calls.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using WorkshopSuite.Models;

namespace WorkshopSuite.Services;

/// <summary>
/// The lists the reports read, from the tenant API in cloud mode (the same list calls the other
/// windows make) or from the local database in the API's shapes.
/// </summary>
public abstract class MemoryStore<T>
{
    public async Task<List<T>?> GetAllAsync()
    {
        if (CloudModeHelper.IsCloudApiMode())
        {
            using var api = new TenantApiClient();
            return await LoadCloudAsync(api);
        }

        await using var db = new WorkshopDbContext();
        return await LoadLocalAsync(db);
    }

    protected abstract Task<List<T>> LoadCloudAsync(TenantApiClient api);

    protected abstract Task<List<T>> LoadLocalAsync(WorkshopDbContext db);
}

/// <summary>The workshop's data has no appointments: this store has nothing to hold.</summary>
public sealed class AppointmentMemoryStore : MemoryStore<AppointmentSummaryDto>
{
    public static AppointmentMemoryStore Shared { get; } = new();

    protected override Task<List<AppointmentSummaryDto>> LoadCloudAsync(TenantApiClient api) => Task.FromResult(new List<AppointmentSummaryDto>());

    protected override Task<List<AppointmentSummaryDto>> LoadLocalAsync(WorkshopDbContext db) => Task.FromResult(new List<AppointmentSummaryDto>());
}

public sealed class CustomerMemoryStore : MemoryStore<CustomerSummaryDto>
{
    public static CustomerMemoryStore Shared { get; } = new();

    protected override async Task<List<CustomerSummaryDto>> LoadCloudAsync(TenantApiClient api) => (await api.GetCustomersAsync()).ToList();

    protected override Task<List<CustomerSummaryDto>> LoadLocalAsync(WorkshopDbContext db) => DtoMapping.CustomerSummariesAsync(db);
}

public sealed class WorkOrderMemoryStore : MemoryStore<WorkOrderSummaryDto>
{
    public static WorkOrderMemoryStore Shared { get; } = new();

    /// <summary>
    /// Passes count: 200 to the search, while the local query below loads every work order, so the
    /// two modes can hand a report different numbers of rows.
    /// </summary>
    protected override async Task<List<WorkOrderSummaryDto>> LoadCloudAsync(TenantApiClient api) => (await api.SearchWorkOrdersAsync(count: 200)).ToList();

    /// <summary>
    /// AsNoTracking because the rows are only read; the Includes load customer, vehicle and items
    /// for the mapping, which runs in memory after ToListAsync, on rows ordered newest CreatedDate
    /// first.
    /// </summary>
    protected override async Task<List<WorkOrderSummaryDto>> LoadLocalAsync(WorkshopDbContext db) =>
        (await db.WorkOrders.AsNoTracking().Include(w => w.Customer).Include(w => w.Vehicle).Include(w => w.WorkOrderItems)
            .OrderByDescending(w => w.CreatedDate).ToListAsync()).Select(DtoMapping.WorkOrderSummary).ToList();
}

public sealed class InvoiceMemoryStore : MemoryStore<InvoiceSummaryDto>
{
    public static InvoiceMemoryStore Shared { get; } = new();

    /// <summary>
    /// Passes 200 to the API as for work orders; the local query below has no limit and puts the
    /// latest InvoiceDate first.
    /// </summary>
    protected override async Task<List<InvoiceSummaryDto>> LoadCloudAsync(TenantApiClient api) => (await api.GetInvoicesAsync(200)).ToList();

    protected override async Task<List<InvoiceSummaryDto>> LoadLocalAsync(WorkshopDbContext db) =>
        (await db.Invoices.AsNoTracking().Include(i => i.Customer).Include(i => i.WorkOrder)
            .OrderByDescending(i => i.InvoiceDate).ToListAsync()).Select(DtoMapping.InvoiceSummary).ToList();
}

public sealed class InventoryMemoryStore : MemoryStore<InventoryPartSummaryDto>
{
    public static InventoryMemoryStore Shared { get; } = new();

    protected override async Task<List<InventoryPartSummaryDto>> LoadCloudAsync(TenantApiClient api) => (await api.GetInventoryAsync()).ToList();

    /// <summary>
    /// Locally only parts with IsActive set are listed, sorted by PartName; the cloud call applies
    /// no filter here.
    /// </summary>
    protected override async Task<List<InventoryPartSummaryDto>> LoadLocalAsync(WorkshopDbContext db) =>
        (await db.InventoryParts.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.PartName).ToListAsync())
            .Select(DtoMapping.Part<InventoryPartSummaryDto>).ToList();
}
