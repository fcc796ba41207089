/*
 * Builds a per-technician summary of completed work orders in a chosen date range and shows it in
 * a grid with a totals line. In cloud API mode it fetches active staff and completed orders, then
 * fetches each order's detail to learn its technician and labor lines, and totals them in a
 * dictionary. Otherwise one EF Core query computes every figure in the local database. Both
 * branches yield anonymous rows with the same property names, held as dynamic so the shared
 * formatting and totals code can read either shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private async System.Threading.Tasks.Task RunTechnicianReportAsync()
        {
            try
            {
                if (!TechFromDate.SelectedDate.HasValue || !TechToDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("Please select both start and end dates.", "Validation Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var from = TechFromDate.SelectedDate.Value;
                // One day is added and the range is tested with "< to", so completions at any time
                // on the picked end date still count; from 1 March to 31 March gives to = 1 April.
                var to = TechToDate.SelectedDate.Value.AddDays(1);
                // Typed as dynamic because each branch projects its own anonymous type.
                List<dynamic> reportData;

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Cloud mode: get staff from API, get work orders from API
                    var staff = await _tenantApiClient.GetStaffAsync(null, null, "active");
                    // Roles are parsed from strings ignoring case; a role string that parses to no
                    // StaffRole value drops that staff member. This list is only used to look up
                    // names below.
                    var technicians = staff.Where(s =>
                        Enum.TryParse<StaffRole>(s.Role, true, out var role) &&
                        (role == StaffRole.Technician || role == StaffRole.SeniorTechnician || role == StaffRole.ServiceAdvisor)).ToList();

                    var workOrders = await _tenantApiClient.SearchWorkOrdersAsync(null, "Completed", int.MaxValue); // all of them: the range is filtered below
                    // The date range is applied here on the client, and orders without a
                    // CompletedDate are excluded.
                    var completedWo = workOrders.Where(w =>
                        w.CompletedDate.HasValue && w.CompletedDate.Value >= from && w.CompletedDate.Value < to).ToList();

                    // Group by technician - need work order details for AssignedTechnicianId
                    var techStats = new Dictionary<int, (int jobs, decimal labor, decimal revenue, decimal parts)>();
                    // Each order's detail is awaited in turn, so N completed orders cost N further
                    // API calls.
                    foreach (var wo in completedWo)
                    {
                        var detail = await _tenantApiClient.GetWorkOrderAsync(wo.WorkOrderId);
                        var techId = detail.AssignedTechnicianId ?? 0;
                        // Orders with no assigned technician (null or 0) are left out of every
                        // figure.
                        if (techId == 0) continue;

                        // Each labor line adds its LaborHours, or its Quantity when LaborHours is
                        // null; lines of 1.5 hours and of null hours with quantity 2 give 3.5.
                        var labor = detail.Items.Where(i => IsItemType(i.ItemType, ItemType.Labor)).Sum(i => (decimal?)i.LaborHours ?? i.Quantity);
                        // The tuple is a value type, so the updated copy must be stored back into
                        // the dictionary after incrementing.
                        if (!techStats.TryGetValue(techId, out var s)) s = (0, 0m, 0m, 0m);
                        s.jobs++;
                        s.labor += labor;
                        // Revenue comes from the search result's TotalAmount, not from the detail.
                        s.revenue += wo.TotalAmount;
                        techStats[techId] = s;
                    }

                    // AvgTicket divides revenue by job count; 3 jobs totalling 900 give 300.
                    reportData = techStats
                        .Where(kv => kv.Value.jobs > 0)
                        .Select(kv =>
                        {
                            // A technician id missing from the filtered staff list, such as staff
                            // with another role, shows as "Unknown".
                            var tech = technicians.FirstOrDefault(t => t.StaffId == kv.Key);
                            return new
                            {
                                TechnicianName = tech != null ? tech.FullName : "Unknown",
                                JobsCompleted = kv.Value.jobs,
                                LaborHours = kv.Value.labor,
                                Revenue = kv.Value.revenue,
                                AvgTicket = kv.Value.revenue / kv.Value.jobs
                            };
                        })
                        .OrderByDescending(t => t.Revenue)
                        .Cast<dynamic>()
                        .ToList();
                }
                else
                {
                    // Legacy mode
                    using var context = new WorkshopDbContext();
                    // EF Core translates the whole projection into one query with a subquery per
                    // figure. The nullable casts let Sum and Average over no rows give null,
                    // replaced by 0. Unlike the cloud branch, null LaborHours count as 0 here with
                    // no Quantity fallback, and only staff with a matching role appear.
                    reportData = await context.Staff
                        .AsNoTracking()
                        .Where(s => s.IsActive && 
                        (s.Role == NorveVo.Core.Models.StaffRole.Technician || s.Role == NorveVo.Core.Models.StaffRole.SeniorTechnician || s.Role == NorveVo.Core.Models.StaffRole.ServiceAdvisor))
                        .Select(s => new
                        {
                            TechnicianName = s.FirstName + " " + s.LastName,
                            JobsCompleted = s.AssignedWorkOrders.Count(w => 
                                w.CompletedDate >= from && 
                                w.CompletedDate < to && 
                                w.Status == NorveVo.Core.Models.WorkOrderStatus.Completed),
                            LaborHours = context.WorkOrderItems
                                .Where(i => i.WorkOrder != null && 
                                           i.WorkOrder.AssignedTechnicianId == s.StaffId &&
                                           i.ItemType == NorveVo.Core.Models.ItemType.Labor &&
                                           i.WorkOrder.CompletedDate >= from && 
                                           i.WorkOrder.CompletedDate < to &&
                                           i.WorkOrder.Status == NorveVo.Core.Models.WorkOrderStatus.Completed)
                                .Sum(i => (decimal?)(i.LaborHours ?? 0)) ?? 0,
                            Revenue = s.AssignedWorkOrders
                                .Where(w => w.CompletedDate >= from && 
                                           w.CompletedDate < to && 
                                           w.Status == NorveVo.Core.Models.WorkOrderStatus.Completed)
                                .Sum(w => (decimal?)w.TotalAmount) ?? 0,
                            AvgTicket = s.AssignedWorkOrders
                                .Where(w => w.CompletedDate >= from && 
                                           w.CompletedDate < to && 
                                           w.Status == NorveVo.Core.Models.WorkOrderStatus.Completed)
                                .Average(w => (decimal?)w.TotalAmount) ?? 0
                        })
                        .Where(t => t.JobsCompleted > 0)
                        .OrderByDescending(t => t.Revenue)
                        .Cast<dynamic>()
                        .ToListAsync();
                }

                // On no rows the grid and summary keep whatever an earlier run showed.
                if (reportData.Count == 0)
                {
                    MessageBox.Show("No technician data found for the selected date range.", "No Data",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // EfficiencyPct is JobsCompleted / LaborHours * 8: 4 jobs over 16 hours gives
                // 2.0%, and zero hours shows "N/A".
                var displayData = reportData.Select(t => new
                {
                    TechnicianName = t.TechnicianName,
                    JobsCompleted = t.JobsCompleted,
                    LaborHours = $"{t.LaborHours:F1} hrs",
                    Revenue = ((decimal)t.Revenue).ToString("C"),
                    AvgTicket = ((decimal)t.AvgTicket).ToString("C"),
                    EfficiencyPct = t.LaborHours > 0 ? $"{(t.JobsCompleted / t.LaborHours * 8):F1}%" : "N/A"
                }).ToList();

                TechnicianReportGrid.ItemsSource = displayData;

                // Totals use the raw numbers, not the formatted strings; the count is technicians
                // with at least one job.
                var totalJobs = reportData.Sum(t => (int)t.JobsCompleted);
                var totalRevenue = reportData.Sum(t => (decimal)t.Revenue);
                TechSummaryText.Text = $"Total: {totalJobs} Jobs Completed | {totalRevenue:C} Revenue Generated | {reportData.Count} Active Technicians";
            }
            catch (Exception ex)
            {
                // API, database and dynamic binding failures all end here, so the method never
                // throws to its caller.
                MessageBox.Show($"Error generating technician report:\n\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The async void handler is acceptable because RunTechnicianReportAsync catches its own
        /// exceptions.
        /// </summary>
        private async void RunTechnicianReport_Click(object sender, RoutedEventArgs e) => await RunTechnicianReportAsync();
    }
}
