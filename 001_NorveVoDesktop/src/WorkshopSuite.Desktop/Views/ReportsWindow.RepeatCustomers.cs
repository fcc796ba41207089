/*
 * Builds the repeat-customers report for the analytics grid. It loads customers with more than one
 * work order, from the tenant API in cloud mode or from the local database otherwise, and turns
 * them into display rows. It then fills three summary figures: total customers, repeat rate and
 * average spend per repeat customer. Any exception that reaches the outer handler is shown in an
 * error message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Helpers;
using WorkshopSuite.Services;
using WorkshopSuite.ViewModels;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views;

public partial class ReportsWindow : Window
{
    private async void RepeatCustomers_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            List<RepeatCustomerRow> report;

            if (CloudModeHelper.IsCloudApiMode())
            {
                try
                {
                    var dtos = await _tenantApiClient.GetRepeatCustomersAsync();
                    // Rows from the dedicated endpoint keep the order the API returns them in,
                    // with no filtering or sorting applied here.
                    report = dtos.Select(c => new RepeatCustomerRow
                    {
                        CustomerName = c.CustomerName,
                        TotalSpent = c.TotalSpent,
                        VisitCount = c.VisitCount,
                        FirstVisit = c.FirstVisit,
                        LastVisit = c.LastVisit
                    }).ToList();
                }
                catch
                {
                    // Fallback: derive from customer summaries
                    var customers = await _tenantApiClient.GetCustomersAsync();
                    // Runs when the endpoint call throws. The first visit here is the customer's
                    // creation date rather than their earliest work order.
                    report = customers
                        .Where(c => c.WorkOrderCount > 1)
                        .OrderByDescending(c => c.WorkOrderCount)
                        .Select(c => new RepeatCustomerRow
                        {
                            CustomerName = c.FullName,
                            TotalSpent = c.TotalSpent,
                            VisitCount = c.WorkOrderCount,
                            FirstVisit = c.CreatedDate,
                            LastVisit = c.LastVisit
                        }).ToList();
                }
            }
            else
            {
                using var _db = new WorkshopDbContext();
                // The nullable casts let Sum, Min and Max translate to SQL without throwing on an
                // empty set. The count filter already ensures each customer has work orders.
                report = await _db.Customers
                    .AsNoTracking()
                .Where(c => c.WorkOrders.Count > 1)
                .Select(c => new RepeatCustomerRow
                {
                    CustomerName = c.FirstName + " " + c.LastName,
                    TotalSpent = c.WorkOrders.Sum(w => (decimal?)w.TotalAmount) ?? 0,
                    VisitCount = c.WorkOrders.Count,
                    FirstVisit = c.WorkOrders.Min(w => (DateTime?)w.CreatedDate),
                    LastVisit = c.WorkOrders.Max(w => (DateTime?)w.CreatedDate)
                })
                    .OrderByDescending(c => c.VisitCount)
                    .ToListAsync();
            }

            // Math.Max keeps the average from dividing by zero, so 600 spent over 4 visits gives
            // 150. The tier is Loyal at 10 or more visits and Regular at 5 to 9, so 7 visits gives
            // Regular. DaysSinceLast is 0 when there is no last visit.
            var result = report.Select(c => new {
                Customer = c.CustomerName,
                TotalSpent = c.TotalSpent.ToString("C"),
                Visits = c.VisitCount,
                AvgSpent = (c.TotalSpent / Math.Max(1, c.VisitCount)).ToString("C"),
                FirstVisit = c.FirstVisit?.ToString("yyyy-MM-dd") ?? "N/A",
                LastVisit = c.LastVisit?.ToString("yyyy-MM-dd") ?? "N/A",
                DaysSinceLast = c.LastVisit.HasValue ? (DateTime.Today - c.LastVisit.Value).Days : 0,
                LoyaltyTier = c.VisitCount >= 10 ? "Loyal" : c.VisitCount >= 5 ? "Regular" : "Repeat"
            }).ToList();

            AnalyticsReportGrid.ItemsSource = result;

            int totalCustomers;
            decimal avgCLV;

            if (CloudModeHelper.IsCloudApiMode())
            {
                // This is a second API call, fetching the full customer list only to count it.
                var customers = await _tenantApiClient.GetCustomersAsync();
                totalCustomers = customers.Count;
                // The average covers repeat customers only, and is 0 when there are none.
                avgCLV = report.Any() ? report.Average(c => c.TotalSpent) : 0;
            }
            else
            {
                using var _db = new WorkshopDbContext();
                totalCustomers = await _db.Customers.CountAsync();
                avgCLV = report.Any() ? report.Average(c => c.TotalSpent) : 0;
            }

            TotalCustomersText.Text = totalCustomers.ToString();
            // With 12 repeat customers out of 48, the rate is 25.0%. A zero total gives 0 instead
            // of dividing by zero.
            var repeatRate = totalCustomers == 0 ? 0m : (report.Count / (decimal)totalCustomers) * 100;
            RepeatRateText.Text = $"{repeatRate:F1}%";
            AvgCLVText.Text = avgCLV.ToString("C");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error generating repeat customers report:\n\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
