/*
 * Builds a ranked list of up to 50 customers by total spent, fills the analytics grid with it,
 * then sets three summary figures. When cloud API mode is on, data comes from the tenant API
 * client; otherwise it comes from a WorkshopDbContext query. Both branches produce dynamic rows
 * with the same five property names, so the shared ranking step reads either one the same way. The
 * summary block checks the mode again and counts customers from the matching source. Any exception
 * ends the work with an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private async Task GenerateTopCustomersReportAsync()
        {
            try
            {
                List<dynamic> customerData;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var summaries = await _tenantApiClient.GetCustomersAsync();
                    // Customers with TotalSpent of zero or less are dropped before sorting, so the
                    // report can have fewer than 50 rows.
                    var topCustomers = summaries.Where(c => c.TotalSpent > 0).OrderByDescending(c => c.TotalSpent).Take(50).ToList();

                    var reportData = new List<dynamic>();
                    // Each top customer costs one more awaited API call, made one after another,
                    // to get the visit dates.
                    foreach (var cust in topCustomers)
                    {
                        // Fetch first and last visit for this customer
                        var detail = await _tenantApiClient.GetCustomerAsync(cust.CustomerId);
                        // FirstVisit here is the customer's CreatedDate, while the local branch
                        // uses the earliest work order date.
                        reportData.Add(new
                        {
                            CustomerName = cust.FullName,
                            TotalSpent = cust.TotalSpent,
                            VisitCount = cust.WorkOrderCount,
                            FirstVisit = detail.CreatedDate,
                            LastVisit = detail.LastVisit
                        });
                    }
                    customerData = reportData;
                }
                else
                {
                    using var db = new WorkshopDbContext();
                    // The sum is cast to decimal? and falls back to 0 so a customer with no
                    // completed orders gets 0. Min and Max use DateTime?, which gives null when
                    // there are no work orders. VisitCount counts work orders of every status. The
                    // TotalSpent filter runs in the query, but ordering and Take run in memory
                    // after ToListAsync.
                    var topCustomers = await db.Customers
                        .AsNoTracking()
                        .Select(c => new
                        {
                            CustomerId = c.CustomerId,
                            CustomerName = c.FirstName + " " + c.LastName,
                            TotalSpent = c.WorkOrders.Where(w => w.Status == NorveVo.Core.Models.WorkOrderStatus.Completed).Sum(w => (decimal?)w.TotalAmount) ?? 0,
                            VisitCount = c.WorkOrders.Count,
                            FirstVisit = c.WorkOrders.Min(w => (DateTime?)w.CreatedDate),
                            LastVisit = c.WorkOrders.Max(w => (DateTime?)w.CreatedDate)
                        })
                        .Where(c => c.TotalSpent > 0)
                        .ToListAsync();
                    customerData = topCustomers
                        .OrderByDescending(c => c.TotalSpent)
                        .Take(50)
                        .Cast<dynamic>()
                        .ToList();
                }

                var rankedCustomers = customerData
                    .Select(c =>
                    {
                        // LastVisit is read once and reused for both the display text and the day
                        // count.
                        DateTime? lastVisit = GetNullableDate(c.LastVisit);
                        return new
                        {
                            CustomerName = c.CustomerName,
                            TotalSpent = ((decimal)c.TotalSpent).ToString("C"),
                            VisitCount = c.VisitCount,
                            AverageOrderValue = ((decimal)c.TotalSpent / Math.Max(1, (int)c.VisitCount)).ToString("C"),
                            FirstVisit = GetNullableDate(c.FirstVisit)?.ToString("yyyy-MM-dd") ?? "N/A",
                            LastVisit = lastVisit?.ToString("yyyy-MM-dd") ?? "N/A",
                            DaysSinceLastVisit = lastVisit.HasValue ? (DateTime.Today - lastVisit.Value).Days : 999,
                            Status = c.VisitCount >= 5 ? "VIP" : "Regular"
                        };
                    })
                    .ToList();

                // The grid is set before the summary is fetched, so if the summary step fails the
                // grid still shows the new rows.
                AnalyticsReportGrid.ItemsSource = rankedCustomers;
                
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // The full list is fetched again to count every customer, not just the top
                    // rows.
                    var all = await _tenantApiClient.GetCustomersAsync();
                    int totalCustomers = all.Count;
                    int repeatCustomers = all.Count(c => c.WorkOrderCount > 1);
                    // Average lifetime value is taken over the top rows only, not over all
                    // customers.
                    decimal avgCLV = customerData.Any() ? customerData.Average(c => (decimal)c.TotalSpent) : 0;
                    
                    TotalCustomersText.Text = totalCustomers.ToString();
                    // For example, 40 repeat customers out of 160 shows 25.0%, and zero customers
                    // shows 0.0% instead of dividing by zero.
                    RepeatRateText.Text = $"{(totalCustomers > 0 ? (decimal)repeatCustomers / totalCustomers * 100 : 0):F1}%";
                    AvgCLVText.Text = avgCLV.ToString("C");
                }
                else
                {
                    using (var db = new WorkshopDbContext())
                    {
                        var totalCustomers = await db.Customers.CountAsync();
                        var repeatCustomers = await db.Customers.CountAsync(c => c.WorkOrders.Count > 1);
                        decimal avgCLV = customerData.Any() ? customerData.Average(c => (decimal)c.TotalSpent) : 0;
                        
                        TotalCustomersText.Text = totalCustomers.ToString();
                        RepeatRateText.Text = $"{(totalCustomers > 0 ? (decimal)repeatCustomers / totalCustomers * 100 : 0):F1}%";
                        AvgCLVText.Text = avgCLV.ToString("C");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error generating top customers report:\n\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exceptions are caught inside the awaited method, so none escape this async void handler.
        /// </summary>
        private async void GenerateTopCustomersAllTime_Click(object sender, RoutedEventArgs e) => await GenerateTopCustomersReportAsync();
    }
}
