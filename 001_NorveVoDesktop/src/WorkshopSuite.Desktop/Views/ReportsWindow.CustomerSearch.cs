/*
 * Searches for customers by a search term and loads the matches into the customer list grid,
 * reading either from a tenant API or from a local database depending on a cloud-mode check. Both
 * paths build rows of the same anonymous shape (id, first and last name, full name, phone, email,
 * visit count) and put "N/A" in place of missing contact details. Each path shows an information
 * box when nothing matches and selects the row when exactly one matches. Any exception is shown in
 * an error box rather than rethrown.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WorkshopSuite.Services;
using NorveVo.Core.Data;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        // ═══════════════════════════════════════════════════════
        // CUSTOMER SEARCH
        // ═══════════════════════════════════════════════════════

        private async Task SearchCustomersAsync(string searchTerm)
        {
            // Both grids are cleared first, so a failed or empty search leaves no rows from a
            // previous search on screen.
            CustomerListGrid.ItemsSource   = null;
            CustomerHistoryGrid.ItemsSource = null;

            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var rows = await _tenantApiClient.GetCustomersAsync(searchTerm);
                    // The API supplies only a full name, so the first and last names are split
                    // from it by helpers; a blank or whitespace phone or email becomes "N/A" here,
                    // while the local path replaces only null.
                    var list = rows.Select(c => new
                    {
                        CustomerId  = c.CustomerId,
                        FirstName   = ExtractFirstName(c.FullName),
                        LastName    = ExtractLastName(c.FullName),
                        FullName    = c.FullName,
                        PhoneNumber = string.IsNullOrWhiteSpace(c.Phone) ? "N/A" : c.Phone,
                        Email       = string.IsNullOrWhiteSpace(c.Email)  ? "N/A" : c.Email,
                        TotalVisits = c.WorkOrderCount
                    }).Cast<object>().ToList();

                    if (list.Count == 0)
                    {
                        MessageBox.Show(
                            $"No customers found matching '{searchTerm}'.",
                            "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    CustomerListGrid.ItemsSource = list;
                    // With a single match the row is selected up front, saving the user a click.
                    if (list.Count == 1) CustomerListGrid.SelectedIndex = 0;
                    // Returning here keeps cloud mode from also running the local query below.
                    return;
                }

                // Local SQLite search
                using var context = new WorkshopDbContext();
                // Lowercasing both the term and the columns makes name and email matching
                // case-insensitive; phone numbers are matched as stored.
                var term = searchTerm.ToLower();

                // Rows are read without tracking, ordered by last name and then first name, and
                // capped at 100, whereas the API path applies no cap in this method.
                var customers = await context.Customers
                    .AsNoTracking()
                    .Where(c => c.FirstName.ToLower().Contains(term) ||
                                c.LastName.ToLower().Contains(term)  ||
                                (c.PhoneNumber != null && c.PhoneNumber.Contains(term)) ||
                                (c.Email != null && c.Email.ToLower().Contains(term)))
                    .OrderBy(c => c.LastName).ThenBy(c => c.FirstName)
                    .Take(100)
                    .Select(c => new
                    {
                        c.CustomerId,
                        c.FirstName,
                        c.LastName,
                        FullName    = c.FirstName + " " + c.LastName,
                        PhoneNumber = c.PhoneNumber ?? "N/A",
                        Email       = c.Email       ?? "N/A",
                        TotalVisits = c.WorkOrders.Count
                    })
                    .Cast<object>()
                    .ToListAsync();

                if (customers.Count == 0)
                {
                    MessageBox.Show(
                        $"No customers found matching '{searchTerm}'.",
                        "No Results", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                CustomerListGrid.ItemsSource = customers;
                if (customers.Count == 1) CustomerListGrid.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Errors from either the API call or the database query end up here and are shown
                // using only the exception message.
                MessageBox.Show($"Error loading customers:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
