/*
 * Shows a revenue summary to users whose role is Owner or Manager, and closes the window for
 * anyone else. Figures come either from the tenant API in cloud mode or from local database
 * queries. Both paths feed the same ApplyFinancialSummary call, which writes currency amounts,
 * day-over-day and month-over-month percentage changes, parts and labour shares, and the
 * outstanding invoice count and balance into the window's text elements. A failure at any step
 * shows an error box and leaves the text elements as they were.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NorveVo.Core.Models;
using NorveVo.Core.Data;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    public partial class FinancialOverviewWindow : Window
    {
        /// <summary>
        /// Used only in cloud mode to fetch the already-computed overview from the backend.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();

        public FinancialOverviewWindow()
        {
            InitializeComponent();
            // Loading waits for the Loaded event, so the access check and any Close call run after
            // the window exists.
            Loaded += FinancialOverviewWindow_Loaded;
        }

        private async void FinancialOverviewWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // The role is checked before any query runs, so a denied user triggers no API or
            // database call.
            if (!UserHasPrivilegedAccess())
            {
                MessageBox.Show("Only owners or managers can view revenue insights.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            await LoadFinancialMetricsAsync();
        }

        /// <summary>
        /// Fetches the figures and hands them to ApplyFinancialSummary, catching every exception so
        /// the async void Loaded handler never lets one escape.
        /// </summary>
        private async Task LoadFinancialMetricsAsync()
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var backendOverview = await _tenantApiClient.GetFinancialOverviewAsync();
                    ApplyFinancialSummary(
                        backendOverview.TodaysRevenue,
                        backendOverview.YesterdayRevenue,
                        backendOverview.MonthlyRevenue,
                        backendOverview.MonthlyParts,
                        backendOverview.MonthlyLabor,
                        backendOverview.LastMonthRevenue,
                        backendOverview.OutstandingInvoices,
                        backendOverview.OutstandingAmount,
                        backendOverview.GeneratedAt.ToLocalTime());
                    return;
                }

                // Runs all queries on a worker thread. The context is created and disposed inside
                // the lambda, so it never leaves that thread.
                var overview = await Task.Run(() =>
                {
                    using var context = new WorkshopDbContext();
                    // One captured "now" supplies every boundary and the "Last updated" stamp, so
                    // the figures stay consistent even if midnight passes during the queries.
                    var now = DateTime.Now;
                    var today = now.Date;
                    var tomorrow = today.AddDays(1);
                    var yesterday = today.AddDays(-1);

                    // Day ranges are half-open (start inclusive, end exclusive), so a payment
                    // exactly at midnight counts only for the new day.
                    var todaysRevenue = context.Payments
                        .Where(p => p.PaymentDate >= today && p.PaymentDate < tomorrow)
                        .Sum(p => p.Amount);

                    var yesterdayRevenue = context.Payments
                        .Where(p => p.PaymentDate >= yesterday && p.PaymentDate < today)
                        .Sum(p => p.Amount);

                    // Month windows use the same half-open rule. If now is 15 March, the current
                    // month is 1 March up to but not including 1 April, and the previous month is
                    // 1 February up to 1 March.
                    var firstDayOfMonth = new DateTime(now.Year, now.Month, 1);
                    var firstDayOfNextMonth = firstDayOfMonth.AddMonths(1);
                    var firstDayOfPreviousMonth = firstDayOfMonth.AddMonths(-1);

                    // Monthly figures come from completed work orders dated by CompletedDate,
                    // while daily figures come from payments, so the two kinds of total can
                    // differ.
                    var currentMonthWorkOrders = context.WorkOrders
                        .Where(w => w.CompletedDate.HasValue &&
                                    w.CompletedDate.Value >= firstDayOfMonth &&
                                    w.CompletedDate.Value < firstDayOfNextMonth &&
                                    w.Status == WorkOrderStatus.Completed)
                        .ToList();

                    var previousMonthWorkOrders = context.WorkOrders
                        .Where(w => w.CompletedDate.HasValue &&
                                    w.CompletedDate.Value >= firstDayOfPreviousMonth &&
                                    w.CompletedDate.Value < firstDayOfMonth &&
                                    w.Status == WorkOrderStatus.Completed)
                        .ToList();

                    // ToList has loaded the rows, so these sums run in memory. An empty month sums
                    // to 0.
                    var monthlyRevenue = currentMonthWorkOrders.Sum(w => w.TotalAmount);
                    var monthlyParts = currentMonthWorkOrders.Sum(w => w.PartsTotal);
                    var monthlyLabor = currentMonthWorkOrders.Sum(w => w.LaborTotal);
                    var lastMonthRevenue = previousMonthWorkOrders.Sum(w => w.TotalAmount);

                    // Any status other than Paid or Cancelled counts as outstanding.
                    var outstandingInvoicesQuery = context.Invoices
                        .Where(i => i.Status != InvoiceStatus.Paid &&
                                    i.Status != InvoiceStatus.Cancelled);

                    var outstandingCount = outstandingInvoicesQuery.Count();
                    // Only positive remaining balances are added, so an overpaid invoice never
                    // lowers the total, though it still counts in outstandingCount.
                    var outstandingAmount = outstandingInvoicesQuery
                        .Select(i => i.TotalAmount - i.AmountPaid)
                        .Where(balance => balance > 0)
                        .Sum();

                    return new
                    {
                        TodaysRevenue = todaysRevenue,
                        YesterdayRevenue = yesterdayRevenue,
                        MonthlyRevenue = monthlyRevenue,
                        MonthlyParts = monthlyParts,
                        MonthlyLabor = monthlyLabor,
                        LastMonthRevenue = lastMonthRevenue,
                        OutstandingCount = outstandingCount,
                        OutstandingAmount = outstandingAmount,
                        Now = now
                    };
                });

                ApplyFinancialSummary(
                    overview.TodaysRevenue,
                    overview.YesterdayRevenue,
                    overview.MonthlyRevenue,
                    overview.MonthlyParts,
                    overview.MonthlyLabor,
                    overview.LastMonthRevenue,
                    overview.OutstandingCount,
                    overview.OutstandingAmount,
                    overview.Now);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to load financial metrics: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFinancialSummary(
            decimal todaysRevenue,
            decimal yesterdayRevenue,
            decimal monthlyRevenue,
            decimal monthlyParts,
            decimal monthlyLabor,
            decimal lastMonthRevenue,
            int outstandingCount,
            decimal outstandingAmount,
            DateTime now)
        {
            // The "C" format uses the current culture's currency symbol and decimal places.
            TodaysRevenueText.Text = todaysRevenue.ToString("C");
            // Example: today 150 and yesterday 100 give a delta of 50, a percent of 50, and the
            // text "+50% vs yesterday".
            var todayDelta = todaysRevenue - yesterdayRevenue;
            var todayPercent = CalculatePercent(todayDelta, yesterdayRevenue);
            TodaysRevenueChangeText.Text = $"{FormatPercent(todayPercent)} vs yesterday";
            // A negative delta is negated for display, so the arrow carries the direction and the
            // amount is shown without a minus sign.
            if (todayDelta == 0)
            {
                TodaysRevenueComparisonText.Text = "Matching yesterday";
            }
            else if (todayDelta > 0)
            {
                TodaysRevenueComparisonText.Text = $"↑ {todayDelta:C} vs yesterday";
            }
            else
            {
                TodaysRevenueComparisonText.Text = $"↓ {(-todayDelta):C} vs yesterday";
            }

            MonthlyRevenueText.Text = monthlyRevenue.ToString("C");
            var monthDelta = monthlyRevenue - lastMonthRevenue;
            var monthPercent = CalculatePercent(monthDelta, lastMonthRevenue);
            MonthlyRevenueComparisonText.Text = $"{FormatPercent(monthPercent)} vs last month";

            PartsRevenueText.Text = monthlyParts.ToString("C");
            LabourRevenueText.Text = monthlyLabor.ToString("C");
            // The shares guard against dividing by zero. Parts of 300 with revenue of 1200 show
            // "25% of monthly total". Parts and labour need not add up to 100% if TotalAmount
            // includes other charges.
            PartsRevenueShareText.Text = monthlyRevenue > 0
                ? $"{(monthlyParts / monthlyRevenue) * 100m:0.#}% of monthly total"
                : "0% of monthly total";
            LabourRevenueShareText.Text = monthlyRevenue > 0
                ? $"{(monthlyLabor / monthlyRevenue) * 100m:0.#}% of monthly total"
                : "0% of monthly total";

            OutstandingAmountText.Text = outstandingAmount.ToString("C");
            // Singular wording is used only when the count is exactly 1. Zero uses the plural
            // form.
            OutstandingInvoicesText.Text = outstandingCount == 1
                ? "1 unpaid invoice"
                : $"{outstandingCount} unpaid invoices";

            LastUpdatedText.Text = $"Last updated {now:f}";
        }

        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Reads the role string stored under "CurrentUserRole" in application properties and
        /// matches Owner or Manager case-insensitively. A missing key or a non-string value denies
        /// access.
        /// </summary>
        private static bool UserHasPrivilegedAccess()
        {
            if (Application.Current?.Properties != null && Application.Current.Properties.Contains("CurrentUserRole"))
            {
                var role = Application.Current.Properties["CurrentUserRole"] as string;
                return string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// A zero base cannot be divided, so any rise is reported as 100% and no change or a fall
        /// as 0%. Otherwise the result is delta over base times 100, so 90 against 120 gives -25.
        /// </summary>
        private static double CalculatePercent(decimal delta, decimal baseValue)
        {
            if (baseValue == 0)
            {
                return delta > 0 ? 100d : 0d;
            }

            return (double)(delta / baseValue * 100m);
        }

        /// <summary>
        /// Only positive values get a "+". Negative values keep their own minus sign. The "0.#"
        /// format keeps at most one decimal place, so 12.345 shows as "+12.3%".
        /// </summary>
        private static string FormatPercent(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0d;
            }

            var prefix = value > 0 ? "+" : string.Empty;
            return $"{prefix}{value:0.#}%";
        }
    }
}
