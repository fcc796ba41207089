/*
 * Loads work orders, customers and parts from the shared stores and derives the reports window's
 * financial, technician, inventory, parts-usage and customer summaries from them. LoadDataAsync
 * must run first: the summary methods read only the cached lists it fills, and before that call
 * they see empty lists. The financial and technician reports also fetch each completed work
 * order's technician and tax through DetailsAsync, and customer history is read directly from the
 * tenant API or the local database. Several methods set public properties as a side effect, and
 * the window reads those properties after the matching call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Data;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite.ViewModels
{
    /// <summary>
    /// The reports window's summary views, on the same lists the other reports read
    /// (the tenant API in cloud mode, the local database otherwise).
    /// </summary>
    public class ReportsViewModel
    {
        /// <summary>
        /// Filled by LoadDataAsync and replaced on each load. They start empty, so reports run
        /// before loading return zeros instead of failing.
        /// </summary>
        private List<WorkOrderSummaryDto> _workOrders = new();
        private List<CustomerSummaryDto> _customers = new();
        private List<InventoryPartSummaryDto> _parts = new();

        /// <summary>
        /// Set by GenerateFinancialReportAsync to its last result.
        /// </summary>
        public decimal TotalRevenue { get; private set; }
        public decimal PartsRevenue { get; private set; }
        public decimal LaborRevenue { get; private set; }
        /// <summary>
        /// Repeat customers as anonymous rows, rebuilt by each LoadDataAsync.
        /// </summary>
        public IEnumerable? RepeatVisitsReport { get; private set; }
        public IEnumerable<CustomerTierRow>? CustomerTiers { get; private set; }
        /// <summary>
        /// Set by GetCustomerHistoryAsync for the last customer looked up.
        /// </summary>
        public int TotalCustomerOrders { get; private set; }
        public decimal LifetimeValue { get; private set; }

        public async Task LoadDataAsync()
        {
            // The three stores are read one after another, and a null from any of them becomes an
            // empty list.
            _workOrders = await WorkOrderMemoryStore.Shared.GetAllAsync() ?? new();
            _customers = await CustomerMemoryStore.Shared.GetAllAsync() ?? new();
            _parts = await InventoryMemoryStore.Shared.GetAllAsync() ?? new();

            RepeatVisitsReport = _customers
                .Where(c => c.WorkOrderCount > 1)
                .OrderByDescending(c => c.WorkOrderCount)
                .Select(c => new { Customer = c.FullName, Visits = c.WorkOrderCount, c.TotalSpent, c.LastVisit })
                .ToList();
        }

        /// <summary>Completed work orders in the range, one transaction each.</summary>
        public async Task<(decimal TotalRevenue, decimal PartsRevenue, decimal LaborRevenue, decimal Tax, IEnumerable<FinancialTransactionRow>? Transactions)>
            GenerateFinancialReportAsync(DateTime? from, DateTime? to)
        {
            // details must hold an entry for every completed work order, because its indexer
            // throws KeyNotFoundException for an id it did not return.
            var completed = Completed(from, to);
            var details = await DetailsAsync(completed.Select(w => w.WorkOrderId));
            var transactions = completed.Select(w => new FinancialTransactionRow
            {
                Id = w.WorkOrderId,
                Date = w.CompletedDate!.Value,
                Description = w.Vehicle,
                CustomerName = w.CustomerName,
                TechnicianName = details[w.WorkOrderId].Technician ?? string.Empty,
                Amount = w.TotalAmount,
                PartsAmount = ItemTotal(w, ItemType.Part),
                LabourAmount = ItemTotal(w, ItemType.Labor)
            }).ToList();

            // The revenue totals are stored on the view model as well as returned; the tax comes
            // from the details because the summaries do not carry it.
            TotalRevenue = transactions.Sum(t => t.Amount);
            PartsRevenue = transactions.Sum(t => t.PartsAmount);
            LaborRevenue = transactions.Sum(t => t.LabourAmount);
            return (TotalRevenue, PartsRevenue, LaborRevenue, details.Values.Sum(d => d.Tax), transactions);
        }

        public async Task<string> GenerateTechnicianReportAsync(DateTime? from, DateTime? to)
        {
            // Jobs, revenue and the technician count are summed over the technician rows, so work
            // orders without a technician are not counted. :C formats amounts in the current
            // culture's currency.
            var rows = (await TechnicianRowsAsync(from, to)).ToList();
            return $"Total: {rows.Sum(r => r.JobsCompleted)} Jobs Completed | {rows.Sum(r => r.Revenue):C} Revenue Generated | {rows.Count} Active Technicians";
        }

        public async Task<IEnumerable> GenerateTechnicianReportItemsAsync(DateTime? from, DateTime? to) => await TechnicianRowsAsync(from, to);

        public Task<string> GenerateInventoryReportAsync()
        {
            // Low stock counts parts at or below their minimum but above zero, so a part at 0
            // counts only as out of stock. With a minimum of 5, a quantity of 5 is low and 6 is
            // not.
            var value = _parts.Sum(p => p.QuantityOnHand * p.CostPrice);
            var low = _parts.Count(p => p.QuantityOnHand > 0 && p.QuantityOnHand <= p.MinimumStockLevel);
            var outOfStock = _parts.Count(p => p.QuantityOnHand <= 0);
            return Task.FromResult($"{_parts.Count} Parts | Stock Value: {value:C} | Low Stock: {low} | Out of Stock: {outOfStock}");
        }

        /// <summary>Parts billed on work orders in the last 30 days.</summary>
        public Task<string> GeneratePartsUsageReportAsync()
        {
            // Counts work orders created since midnight 30 days ago; a work order with no items
            // adds nothing. Units are rounded to whole numbers in the text.
            var since = DateTime.Today.AddDays(-30);
            var lines = _workOrders.Where(w => w.CreatedDate >= since)
                .SelectMany(w => w.Items ?? new List<WorkOrderItemDto>())
                .Where(i => IsType(i.ItemType, ItemType.Part))
                .ToList();
            return Task.FromResult($"Parts Usage (30 days): {lines.Count} Lines | {lines.Sum(i => i.Quantity):0} Units | {lines.Sum(i => i.Total):C}");
        }

        /// <summary>
        /// A top of zero or less gives an empty list.
        /// </summary>
        public Task<IEnumerable> GenerateTopCustomersReportAsync(int top) =>
            Task.FromResult<IEnumerable>(_customers
                .OrderByDescending(c => c.TotalSpent)
                .Take(top)
                .Select(c => new { Customer = c.FullName, c.TotalSpent, Visits = c.WorkOrderCount, c.LastVisit })
                .ToList());

        /// <summary>Totals of the customer list, and each customer's tier by the time since the last visit.</summary>
        public Task<CustomerAnalytics> GenerateCustomerAnalyticsAsync()
        {
            // Days are counted between dates, ignoring the time of day. Under 90 days is Active,
            // 90 to 179 is At Risk, and 180 or more is At Risk - Lapsed, so a visit 100 days ago
            // is At Risk. A customer with no visit is No Visits.
            CustomerTiers = _customers.Select(c =>
            {
                var days = c.LastVisit.HasValue ? (DateTime.Today - c.LastVisit.Value.Date).Days : (int?)null;
                return new CustomerTierRow
                {
                    Customer = c.FullName,
                    Phone = c.Phone,
                    TotalSpent = c.TotalSpent,
                    LastVisit = c.LastVisit,
                    DaysSinceLastVisit = days,
                    Tier = days switch
                    {
                        null => "No Visits",
                        < 90 => "Active",
                        < 180 => "At Risk",
                        _ => "At Risk - Lapsed"
                    }
                };
            }).ToList();

            // The rate is a percentage: 3 repeat customers out of 12 gives 25. Both figures are 0
            // for an empty list, because Average throws on an empty sequence.
            return Task.FromResult(new CustomerAnalytics
            {
                TotalCustomers = _customers.Count,
                RepeatCustomerRate = _customers.Count == 0 ? 0 : _customers.Count(c => c.WorkOrderCount > 1) * 100m / _customers.Count,
                AverageCustomerLifetimePLN = _customers.Count == 0 ? 0 : _customers.Average(c => c.TotalSpent)
            });
        }

        public IEnumerable<CustomerDto> SearchCustomers(string? text)
        {
            // A null or blank search returns every customer. Otherwise the trimmed text is matched
            // case-insensitively inside the name, phone or email, and null fields are skipped.
            var term = text?.Trim() ?? string.Empty;
            return _customers
                .Where(c => term.Length == 0 || new[] { c.FullName, c.Phone, c.Email }.Any(f => f != null && f.Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Select(c => new CustomerDto { Id = c.CustomerId, Name = c.FullName, Phone = c.Phone, Email = c.Email })
                .ToList();
        }

        public async Task<IEnumerable> GetCustomerHistoryAsync(int customerId)
        {
            List<WorkOrderSummaryDto> history;
            // Unlike the report methods, this reads directly from the tenant API or the database,
            // not from the cached lists.
            if (CloudModeHelper.IsCloudApiMode())
            {
                using var api = new TenantApiClient();
                history = (await api.GetCustomerAsync(customerId)).WorkOrders;
            }
            else
            {
                using var db = new WorkshopDbContext();
                history = (await db.WorkOrders.AsNoTracking().Include(w => w.Customer).Include(w => w.Vehicle).Include(w => w.WorkOrderItems)
                    .Where(w => w.CustomerId == customerId).ToListAsync()).Select(DtoMapping.WorkOrderSummary).ToList();
            }

            // The count and total cover all of the customer's work orders, whatever their status.
            TotalCustomerOrders = history.Count;
            LifetimeValue = history.Sum(w => w.TotalAmount);
            return history.OrderByDescending(w => w.CreatedDate)
                .Select(w => new { w.WorkOrderNumber, Date = w.CreatedDate, w.Vehicle, w.Status, Amount = w.TotalAmount })
                .ToList();
        }

        /// <summary>
        /// Selects completed work orders by CompletedDate; both bounds are optional. The end bound
        /// adds one day to to without dropping its time, so to = 5 March 00:00 includes all of 5
        /// March. Status is compared with the enum member's name as a string.
        /// </summary>
        private List<WorkOrderSummaryDto> Completed(DateTime? from, DateTime? to) =>
            _workOrders.Where(w => w.Status == nameof(WorkOrderStatus.Completed) && w.CompletedDate.HasValue
                                   && (from == null || w.CompletedDate >= from)
                                   && (to == null || w.CompletedDate < to.Value.AddDays(1)))
                .OrderBy(w => w.CompletedDate)
                .ToList();

        private async Task<IEnumerable<TechnicianReportRowDto>> TechnicianRowsAsync(DateTime? from, DateTime? to)
        {
            var completed = Completed(from, to);
            var details = await DetailsAsync(completed.Select(w => w.WorkOrderId));
            // Work orders without a technician are dropped before grouping. Each group is
            // non-empty, so Average cannot throw. For labour items, LaborHours is used when
            // present and Quantity otherwise.
            return completed
                .Where(w => details[w.WorkOrderId].Technician != null)
                .GroupBy(w => details[w.WorkOrderId].Technician!)
                .Select(g => new TechnicianReportRowDto
                {
                    TechnicianName = g.Key,
                    JobsCompleted = g.Count(),
                    LaborHours = g.SelectMany(w => w.Items ?? new List<WorkOrderItemDto>()).Where(i => IsType(i.ItemType, ItemType.Labor)).Sum(i => i.LaborHours ?? i.Quantity),
                    Revenue = g.Sum(w => w.TotalAmount),
                    AvgTicket = g.Average(w => w.TotalAmount)
                })
                .OrderByDescending(r => r.Revenue)
                .ToList();
        }

        /// <summary>Each work order's assigned technician (null when none) and tax, which the summaries do not carry.</summary>
        private static async Task<Dictionary<int, (string? Technician, decimal Tax)>> DetailsAsync(IEnumerable<int> workOrderIds)
        {
            // Made into a list once because the ids are used both in the query and in the loop.
            var ids = workOrderIds.ToList();
            // Locally, one query loads all the listed work orders with their technician and uses
            // the stored TaxAmount.
            if (!CloudModeHelper.IsCloudApiMode())
            {
                using var db = new WorkshopDbContext();
                return (await db.WorkOrders.AsNoTracking().Include(w => w.AssignedTechnician).Where(w => ids.Contains(w.WorkOrderId)).ToListAsync())
                    .ToDictionary(w => w.WorkOrderId, w => (w.AssignedTechnician?.FullName, w.TaxAmount));
            }

            // In cloud mode the staff list is fetched once, then each work order is fetched with
            // its own sequential call.
            using var api = new TenantApiClient();
            var staff = (await api.GetStaffAsync()).ToDictionary(s => s.StaffId, s => s.FullName);
            var details = new Dictionary<int, (string? Technician, decimal Tax)>();
            foreach (var id in ids)
            {
                var detail = await api.GetWorkOrderAsync(id);
                // Tax is recomputed as the rate times the sum of the part and labour item totals;
                // other item types are left out of the base. Parts of 200 and labour of 100 at a
                // rate of 0.23 give 69.
                var subTotal = detail.Items.Where(i => IsType(i.ItemType, ItemType.Part) || IsType(i.ItemType, ItemType.Labor)).Sum(i => i.Total);
                // A technician id missing from the staff list gives null, the same as when no
                // technician is assigned.
                details[id] = (detail.AssignedTechnicianId is int technicianId ? staff.GetValueOrDefault(technicianId) : null, subTotal * detail.TaxRate);
            }

            return details;
        }

        /// <summary>
        /// Sums the item totals of one type; null Items gives 0.
        /// </summary>
        private static decimal ItemTotal(WorkOrderSummaryDto workOrder, ItemType type) =>
            (workOrder.Items ?? new List<WorkOrderItemDto>()).Where(i => IsType(i.ItemType, type)).Sum(i => i.Total);

        /// <summary>
        /// Parses the item type text case-insensitively; text that does not parse matches no type.
        /// </summary>
        private static bool IsType(string value, ItemType type) => Enum.TryParse<ItemType>(value, true, out var parsed) && parsed == type;
    }

    /// <summary>
    /// Figures returned by GenerateCustomerAnalyticsAsync; RepeatCustomerRate is a percentage from
    /// 0 to 100.
    /// </summary>
    public class CustomerAnalytics
    {
        public int TotalCustomers { get; set; }
        public decimal RepeatCustomerRate { get; set; }
        public decimal AverageCustomerLifetimePLN { get; set; }
    }

    /// <summary>
    /// One completed work order in the financial report: Amount is its total, with its part and
    /// labour item totals alongside.
    /// </summary>
    public class FinancialTransactionRow
    {
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string Description { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string TechnicianName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal PartsAmount { get; set; }
        public decimal LabourAmount { get; set; }
    }

    /// <summary>
    /// One customer in the tier list; DaysSinceLastVisit is null when the customer has no visit.
    /// </summary>
    public class CustomerTierRow
    {
        public string Customer { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public decimal TotalSpent { get; set; }
        public DateTime? LastVisit { get; set; }
        public int? DaysSinceLastVisit { get; set; }
        public string Tier { get; set; } = string.Empty;
    }
}
