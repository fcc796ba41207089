/*
 * Turns one aggregated customer record, read through dynamic members, into an anonymous display
 * row of formatted text and derived figures, and declares two typed row classes with the same five
 * raw fields.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Data;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        private object BuildCustomerReportRow(dynamic customer)
        {
            DateTime? lastVisit = GetNullableDate(customer.LastVisit);
            DateTime? firstVisit = null;

            var name = customer.CustomerName;
            // The "C" format uses the current culture's currency symbol and decimals.
            var totalSpent = ((decimal)customer.TotalSpent).ToString("C");
            var visits = customer.VisitCount;
            // Math.Max keeps the divisor at least 1, so zero visits returns the total instead of
            // throwing; e.g. 300 over 4 visits gives 75.
            var averagePerVisit = ((decimal)customer.TotalSpent / Math.Max(1, (int)customer.VisitCount)).ToString("C");

            firstVisit = GetNullableDate(customer.FirstVisit);
            var firstVisitText = firstVisit?.ToString("yyyy-MM-dd") ?? "N/A";
            var lastVisitText = lastVisit?.ToString("yyyy-MM-dd") ?? "N/A";
            // A missing last visit yields 999; a visit ten days before today yields 10.
            var daysSinceLastVisit = lastVisit.HasValue ? (DateTime.Today - lastVisit.Value).Days : 999;

            return new
            {
                CustomerName = name,
                TotalSpent = totalSpent,
                VisitCount = visits,
                AveragePerVisit = averagePerVisit,
                FirstVisit = firstVisitText,
                LastVisit = lastVisitText,
                DaysSinceLastVisit = daysSinceLastVisit,
                Segment = customer.VisitCount >= 5 ? "VIP" : "Regular"
            };
        }

        /// <summary>
        /// Unlike the built row, these keep unformatted amounts and nullable dates.
        /// </summary>
        private sealed class RepeatCustomerRow
        {
            public string CustomerName { get; set; } = string.Empty;
            public decimal TotalSpent { get; set; }
            public int VisitCount { get; set; }
            public DateTime? FirstVisit { get; set; }
            public DateTime? LastVisit { get; set; }
        }

        private sealed class AtRiskCustomerRow
        {
            public string CustomerName { get; set; } = string.Empty;
            public decimal TotalSpent { get; set; }
            public int VisitCount { get; set; }
            public DateTime? FirstVisit { get; set; }
            public DateTime? LastVisit { get; set; }
        }
    }
}
