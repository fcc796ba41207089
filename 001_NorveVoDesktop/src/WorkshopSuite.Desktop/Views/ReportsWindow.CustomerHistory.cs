/*
 * Builds a customer's history for the reports window. It merges work orders, invoices and payments
 * into one grid and fills a summary line with the visit count, total invoiced, total paid and
 * outstanding balance. In cloud API mode it reads the customer, and then each invoice's detail,
 * through the tenant API client and returns early. Otherwise it runs three no-tracking queries
 * against the local database context. Every row is an anonymous object with the same six property
 * names, so the grid can show all three kinds in one list.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Rows are appended in groups (work orders, then invoices, then payments) and no date sort
        /// is applied, so the grid shows them in that grouped order.
        /// </summary>
        private async Task LoadCustomerHistoryAsync(int customerId)
        {
            try
            {
                // Clearing first means a failure partway through leaves the grid empty rather than
                // showing the previously loaded customer's rows.
                CustomerHistoryGrid.ItemsSource = null; // Clear first

                var allRecords = new List<object>();

                // 1. Work Orders
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var customer = await _tenantApiClient.GetCustomerAsync(customerId);
                    // A null customer leaves the grid cleared and the summary text unchanged, and
                    // the return below still skips the local database path.
                    if (customer != null)
                    {
                        var workOrders = customer.WorkOrders.Select(w => new
                        {
                            Date = w.CreatedDate.ToString("yyyy-MM-dd"),
                            Type = "Work Order",
                            Reference = w.WorkOrderNumber,
                            Vehicle = w.Vehicle,
                            Amount = w.TotalAmount.ToString("C"),
                            Status = w.Status
                        }).ToList();

                        // In cloud mode the invoice's Vehicle column is filled with its work order
                        // number, not a vehicle description.
                        var invoices = customer.Invoices.Select(i => new
                        {
                            Date = i.InvoiceDate.ToString("yyyy-MM-dd"),
                            Type = "Invoice",
                            Reference = i.InvoiceNumber,
                            Vehicle = i.WorkOrderNumber,
                            Amount = i.TotalAmount.ToString("C"),
                            Status = $"{i.Status} (Paid: {i.AmountPaid:C})"
                        }).ToList();

                        allRecords.AddRange(workOrders);
                        allRecords.AddRange(invoices);

                        // Payments - fetch via invoices
                        var cloudTotalPaid = 0m;
                        foreach (var invoice in customer.Invoices)
                        {
                            // Makes one request per invoice, each awaited in turn, so a customer
                            // with 10 invoices costs 11 API calls in total.
                            var invoiceDetail = await _tenantApiClient.GetInvoiceAsync(invoice.InvoiceId);
                            foreach (var payment in invoiceDetail!.Payments)
                            {
                                cloudTotalPaid += payment.Amount;
                                allRecords.Add(new
                                {
                                    Date = payment.PaymentDate.ToString("yyyy-MM-dd"),
                                    Type = "Payment",
                                    Reference = payment.ReferenceNumber ?? $"PAY-{payment.PaymentId}",
                                    Vehicle = "",
                                    Amount = payment.Amount.ToString("C"),
                                    Status = payment.Method
                                });
                            }
                        }

                        CustomerHistoryGrid.ItemsSource = allRecords;

                        // Summary Calculation
                        var cloudTotalInvoiced = customer.Invoices.Sum(i => i.TotalAmount);

                        // Total paid comes from the individual payment amounts, not from each
                        // invoice's AmountPaid. For example, invoices of 300 and 200 with payments
                        // totalling 350 give 500 invoiced, 350 paid and 150 outstanding.
                        CustomerHistorySummary.Text = $"Summary: {customer.WorkOrders.Count} Visits | {cloudTotalInvoiced:C} Total Invoiced | {cloudTotalPaid:C} Total Paid | {cloudTotalInvoiced - cloudTotalPaid:C} Outstanding";
                    }
                    return;
                }

                // Local-database path; the context is disposed when the method exits.
                using var db = new WorkshopDbContext();

                var existingCustomer = await db.Customers
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.CustomerId == customerId);
                // An unknown customer id returns with the grid cleared and the summary untouched.
                if (existingCustomer == null)
                {
                    return;
                }

                // 1. Work Orders
                var woList = await db.WorkOrders
                    .AsNoTracking()
                    .Include(w => w.Vehicle)
                    .Where(w => w.CustomerId == customerId)
                    .Select(w => new
                    {
                        Date = w.CreatedDate.ToString("yyyy-MM-dd"),
                        Type = "Work Order",
                        Reference = w.WorkOrderNumber,
                        Vehicle = w.Vehicle != null ? $"{w.Vehicle.Year} {w.Vehicle.Make} {w.Vehicle.Model}" : "N/A",
                        Amount = w.TotalAmount.ToString("C"),
                        Status = w.Status.ToString()
                    })
                    .ToListAsync();

                // 2. Invoices
                var invoiceList = await db.Invoices
                    .AsNoTracking()
                    .Include(i => i.WorkOrder)
                    .ThenInclude(w => w!.Vehicle)
                    .Where(i => i.CustomerId == customerId)
                    .Select(i => new
                    {
                        Date = i.InvoiceDate.ToString("yyyy-MM-dd"),
                        Type = "Invoice",
                        Reference = i.InvoiceNumber,
                        Vehicle = i.WorkOrder != null && i.WorkOrder.Vehicle != null
                            ? $"{i.WorkOrder.Vehicle.Year} {i.WorkOrder.Vehicle.Make} {i.WorkOrder.Vehicle.Model}"
                            : "N/A",
                        Amount = i.TotalAmount.ToString("C"),
                        Status = $"{i.Status} (Paid: {i.AmountPaid:C})"
                    })
                    .ToListAsync();

                // 3. Payments
                var paymentList = await db.Payments
                    .AsNoTracking()
                    .Include(p => p.Invoice)
                    .Where(p => p.Invoice!.CustomerId == customerId)
                    .Select(p => new
                    {
                        Date = p.PaymentDate.ToString("yyyy-MM-dd"),
                        Type = "Payment",
                        Reference = p.ReferenceNumber ?? $"PAY-{p.PaymentId}",
                        Vehicle = "",
                        Amount = p.Amount.ToString("C"),
                        Status = p.Method.ToString()
                    })
                    .ToListAsync();

                // Summary Calculation
                var totalInvoiced = invoiceList.Sum(i => decimal.Parse(i.Amount, NumberStyles.Currency));
                // Totals are recovered by parsing the currency strings built with "C" in the
                // projections, using NumberStyles.Currency and the current culture. For example,
                // "$1,234.50" parses back to 1234.50. This relies on the same culture being used
                // both to format and to parse the amounts.
                var totalPaid = paymentList.Sum(p => decimal.Parse(p.Amount, NumberStyles.Currency));

                // Join
                var combined = new List<object>();
                combined.AddRange(woList);
                combined.AddRange(invoiceList);
                combined.AddRange(paymentList);

                // Setting the combined list as the source only after all three queries finish
                // means the grid is filled in one step.
                CustomerHistoryGrid.ItemsSource = combined;

                // Visits counts work orders only, so invoices and payments do not add to it.
                CustomerHistorySummary.Text = $"Summary: {woList.Count} Visits | {totalInvoiced:C} Total Invoiced | {totalPaid:C} Total Paid | {totalInvoiced - totalPaid:C} Outstanding";

            }
            catch (Exception ex)
            {
                // Any failure from the API, the database or parsing ends here. The user gets a
                // dialog, and the grid may stay cleared.
                MessageBox.Show($"Error loading customer history:\n\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
