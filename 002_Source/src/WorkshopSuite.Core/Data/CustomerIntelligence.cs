/*
 * Ranks active customers by the total of their work orders, leaving out cancelled ones. The result
 * carries the full ranked list, the top 20, and summary figures. Customers are loaded with their
 * work orders and every figure is summed in memory. A customer with no work orders gets revenue 0,
 * a visit count of 0 and null first and last dates. They still count toward UniqueCount and the
 * average.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Data;

/// <summary>Customers ranked by what their work orders came to, from the local database.</summary>
public static class CustomerIntelligence
{
    public static async Task<CustomerIntelligenceReport> GetCustomerIntelligenceAsync()
    {
        await using var db = new WorkshopDbContext();
        // The filtered Include loads only non-cancelled orders, so VisitCount means the number of
        // non-cancelled work orders; the casts to DateTime? make Min and Max give null instead of
        // throwing when there are none.
        var customers = (await db.Customers.AsNoTracking().Include(c => c.WorkOrders.Where(w => w.Status != WorkOrderStatus.Cancelled)).Where(c => c.IsActive).ToListAsync())
            .Select(c => new CustomerRevenue
            {
                Name = c.FullName, Phone = c.PhoneNumber, TotalRevenue = c.WorkOrders.Sum(w => w.TotalAmount), VisitCount = c.WorkOrders.Count,
                FirstSeen = c.WorkOrders.Min(w => (DateTime?)w.CreatedDate), LastSeen = c.WorkOrders.Max(w => (DateTime?)w.CreatedDate)
            })
            .OrderByDescending(c => c.TotalRevenue)
            .ToList();
        // Customers with at least one order form the base of ReturnRate.
        var visited = customers.Count(c => c.VisitCount > 0);
        var totalRevenue = customers.Sum(c => c.TotalRevenue);

        // ReturnRate divides customers with two or more orders by customers with at least one: 4
        // of 10 gives 0.4. The average is taken over all active customers, including those with no
        // orders.
        return new CustomerIntelligenceReport
        {
            TopCustomers = customers.Take(20).ToList(),
            AllCustomers = customers,
            UniqueCount = customers.Count,
            TotalRevenue = totalRevenue,
            AvgRevenuePerCustomer = customers.Count == 0 ? 0 : totalRevenue / customers.Count,
            ReturnRate = visited == 0 ? 0 : customers.Count(c => c.VisitCount > 1) / (decimal)visited
        };
    }
}

public sealed class CustomerIntelligenceReport
{
    public List<CustomerRevenue> TopCustomers { get; set; } = new();
    public List<CustomerRevenue> AllCustomers { get; set; } = new();
    public int UniqueCount { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AvgRevenuePerCustomer { get; set; }

    /// <summary>Share (0–1) of the customers with a visit who came back.</summary>
    public decimal ReturnRate { get; set; }
}

public sealed class CustomerRevenue
{
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public decimal TotalRevenue { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstSeen { get; set; }
    public DateTime? LastSeen { get; set; }
}
