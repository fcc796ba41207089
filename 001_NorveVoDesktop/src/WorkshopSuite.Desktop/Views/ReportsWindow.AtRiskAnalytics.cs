/*
 * Builds the at-risk customer report: it loads per-customer spend and visit data from the tenant
 * API in cloud mode or from the local database otherwise, keeps customers whose last visit is more
 * than six months ago, ranks them by spend and binds status-labelled rows to the analytics grid.
 * It then fetches customer counts a second time to fill the total, repeat-rate and at-risk count
 * texts, and ends with a summary message box. Any exception on this path is caught and shown in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Services;
using WorkshopSuite.Models;
using NorveVo.Core;
using NorveVo.Core.Data;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Runs as async void from the click handler, so the surrounding try/catch is the only
        /// place its failures are handled.
        /// </summary>
        private async void GenerateAnalyticsReport(object? parameter = null)
        {
            try
            {
                // Collapses every result grid, including this one, so only the analytics grid is
                // visible once it is shown again on the next line.
                HideAllGrids();
                AnalyticsReportGrid.Visibility = Visibility.Visible;

                var sixMonthsAgo = DateTime.Today.AddMonths(-6);
                var oneYearAgo = DateTime.Today.AddYears(-1);

                // Customer lifetime value and at-risk customers
                List<AtRiskCustomerRow> atRiskCustomers;

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Cloud mode: fetch all customers and filter client-side
                    var customers = await _tenantApiClient.GetCustomersAsync();
                    // Cloud rows take FirstVisit from the customer's CreatedDate, while the
                    // database path below uses the earliest work order date.
                    atRiskCustomers = customers
                        .Where(c => c.WorkOrderCount > 0)
                        .Select(c => new AtRiskCustomerRow
                        {
                            CustomerName = c.FullName,
                            TotalSpent = c.TotalSpent,
                            VisitCount = c.WorkOrderCount,
                            FirstVisit = c.CreatedDate,
                            LastVisit = c.LastVisit
                        })
                        .ToList();
                }
                else
                {
                    using (var context = new WorkshopDbContext())
                    {
                        // The nullable casts let Sum, Min and Max translate for customers with no
                        // work orders; Sum falls back to 0.
                        atRiskCustomers = await context.Customers
                            .AsNoTracking()
                            .Where(c => c.WorkOrders.Any())
                            .Select(c => new AtRiskCustomerRow
                            {
                                CustomerName = c.FirstName + " " + c.LastName,
                                TotalSpent = c.WorkOrders.Sum(w => (decimal?)w.TotalAmount) ?? 0,
                                VisitCount = c.WorkOrders.Count,
                                FirstVisit = c.WorkOrders.Min(w => (DateTime?)w.CreatedDate),
                                LastVisit = c.WorkOrders.Max(w => (DateTime?)w.CreatedDate)
                            })
                            .ToListAsync();
                    }
                }

                // Filter in memory (client-side evaluation)
                var filteredCustomers = atRiskCustomers
                    .Where(c => c.LastVisit < sixMonthsAgo)
                    .OrderByDescending(c => c.TotalSpent)
                    .ToList();

                // A null LastVisit compares false with sixMonthsAgo in the filter above, so those
                // rows are dropped there, which the .Value calls here rely on. Status example: a
                // last visit eight months ago is about 60 days past the cutoff, giving "At Risk";
                // ten months gives about 120 days, "Very At Risk"; thirteen months gives about 210
                // days, "Critical". Value truncates the decimal spend to an int.
                var chartData = filteredCustomers.Select(c => new
                {
                    c.CustomerName,
                    Metric = "Total Spent",
                    Value = (int)(c.TotalSpent),
                    Visits = c.VisitCount.ToString(),
                    FirstVisit = c.FirstVisit?.ToString("d") ?? string.Empty,
                    LastVisit = c.LastVisit.Value.ToString("d"),
                    Days = (int)(DateTime.Now - c.LastVisit.Value).TotalDays,
                    // Days past the six months that put the customer on this list
                    Status = (sixMonthsAgo - c.LastVisit.Value).TotalDays < 90 ? "At Risk" :
                            (sixMonthsAgo - c.LastVisit.Value).TotalDays < 180 ? "Very At Risk" : "Critical"
                }).ToList();

                AnalyticsReportGrid.ItemsSource = chartData;

                // Calculate metrics
                int totalCustomers;
                int repeatCustomers;

                // Customers are fetched again here, and the total includes customers with no work
                // orders.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var customers = await _tenantApiClient.GetCustomersAsync();
                    totalCustomers = customers.Count;
                    repeatCustomers = customers.Count(c => c.WorkOrderCount > 1);
                }
                else
                {
                    using (var context = new WorkshopDbContext())
                    {
                        totalCustomers = await context.Customers.CountAsync();
                        repeatCustomers = await context.Customers
                            .CountAsync(c => c.WorkOrders.Count > 1);
                    }
                }

                TotalCustomersText.Text = totalCustomers.ToString();
                // The zero guard avoids dividing by zero. Example: 40 repeat customers out of 160
                // gives 40 / 160 * 100 = 25.0%.
                var repeatRate = totalCustomers > 0 ? repeatCustomers / (decimal)totalCustomers * 100 : 0m;
                RepeatRateText.Text = $"{repeatRate:F1}%";
                // This text shows the number of at-risk customers in the grid, not an average
                // value.
                AvgCLVText.Text = $"{filteredCustomers.Count} Customers";

                MessageBox.Show($"Found {filteredCustomers.Count} at-risk customers who haven't visited in 6+ months.\n\nConsider reaching out with special offers or reminders!",
                    "At-Risk Customers", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating at-risk customers report:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GenerateAtRiskAnalytics_Click(object sender, RoutedEventArgs e) => GenerateAnalyticsReport();

        /// <summary>
        /// Each named result grid is collapsed, so a report method that calls this must make its
        /// own grid visible afterwards.
        /// </summary>
        private void HideAllGrids()
        {
            AnalyticsReportGrid.Visibility = Visibility.Collapsed;
            InventoryReportResultsGrid.Visibility = Visibility.Collapsed;
            TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
            JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
            AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
            RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;
        }
    }
}
