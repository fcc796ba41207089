/*
 * Searches vehicles by a typed term and shows the matches as report rows in a grid. A button click
 * or Enter key starts LoadVehiclesAsync. That method reads either the tenant API or the local
 * database, depending on CloudModeHelper, and maps both sources into the same private
 * VehicleReportRow shape so the grid binds one way. Dates become "yyyy-MM-dd" text, and missing
 * values become "N/A".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using NorveVo.Core.Data;
using WorkshopSuite.Services;

// Alias to avoid Window class name conflict
using WpfWindow = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls;
using System.ComponentModel;
using System.Text.Json;
namespace WorkshopSuite.Views;

public class ServiceRecordDisplay
{
    public int ServiceRecordId { get; set; }
    public int VehicleId { get; set; }
    public DateTime ServiceDate { get; set; }
    public string ServiceDateFormatted { get; set; }
    public string ServiceType { get; set; }
    public string Description { get; set; }
    public int? MileageAtService { get; set; }
    public decimal? Cost { get; set; }
    public string PerformedBy { get; set; }
    public int? TechnicianId { get; set; }
    public string PartsUsed { get; set; }
    public string Notes { get; set; }
}

public partial class VehicleReportWindow : WpfWindow
{
    /// <summary>
    /// One client is created per window and reused for every cloud-mode search the window runs.
    /// </summary>
    private readonly TenantApiClient _tenantApiClient = new TenantApiClient();

    public VehicleReportWindow()
    {
        InitializeComponent();
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // The task is discarded, but LoadVehiclesAsync catches its own exceptions and shows them
        // in a message box rather than letting them escape.
        _ = LoadVehiclesAsync();
    }

    private void VehicleSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            _ = LoadVehiclesAsync();
        }
    }

    private async Task LoadVehiclesAsync()
    {
        var searchTerm = VehicleSearchBox.Text?.Trim();

        // The term is trimmed first, so "  a " becomes "a" (length 1) and is rejected, while " ab
        // " becomes "ab" and proceeds.
        if (string.IsNullOrWhiteSpace(searchTerm) || searchTerm.Length < 2)
        {
            MessageBox.Show("Please enter at least 2 characters to search vehicles.", "Search Required",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            List<VehicleReportRow> vehicles;

            // Both branches produce the same row type, so the grid binding and the empty-result
            // check below work the same in either mode.
            if (CloudModeHelper.IsCloudApiMode())
            {
                var dtoVehicles = await _tenantApiClient.SearchVehicleReportAsync(searchTerm);
                // Rows from the API are mapped as received, so any null text fields stay null
                // except the date, which falls back to "N/A".
                vehicles = dtoVehicles.Select(v => new VehicleReportRow
                {
                    CustomerName = v.CustomerName,
                    Vehicle = v.Vehicle,
                    LicensePlate = v.LicensePlate,
                    Vin = v.Vin,
                    LastServiceDate = v.LastServiceDate?.ToString("yyyy-MM-dd") ?? "N/A",
                    WorkOrderCount = v.WorkOrderCount
                }).ToList();
            }
            else
            {
                using var db = new WorkshopDbContext();
                // The term is lowercased once here and each column is lowercased in the query,
                // which makes matching case-insensitive; "ABC" finds a plate "abc123".
                string loweredSearchTerm = searchTerm.ToLowerInvariant();

                // A vehicle matches if any one of plate, VIN, make, model or customer name
                // contains the term. Sorting and the 200-row cap happen before ToList, so the
                // database returns at most 200 rows. The Select after ToList runs in memory, where
                // the string interpolation and "N/A" fallbacks are evaluated. Including WorkOrders
                // lets each row's count come from the loaded collection.
                vehicles = db.Vehicles
                    .AsNoTracking()
                    .Include(v => v.Customer)
                    .Include(v => v.WorkOrders)
                    .Where(v =>
                        (v.LicensePlate != null && v.LicensePlate.ToLower().Contains(loweredSearchTerm)) ||
                        (v.VIN != null && v.VIN.ToLower().Contains(loweredSearchTerm)) ||
                        (v.Make != null && v.Make.ToLower().Contains(loweredSearchTerm)) ||
                        (v.Model != null && v.Model.ToLower().Contains(loweredSearchTerm)) ||
                        (v.Customer != null && v.Customer.FullName.ToLower().Contains(loweredSearchTerm)))
                    .OrderBy(v => v.Customer.FullName)
                    .ThenBy(v => v.Make)
                    .ThenBy(v => v.Model)
                    .Take(200)
                    .ToList()
                    .Select(v => new VehicleReportRow
                    {
                        CustomerName = v.Customer != null ? v.Customer.FullName : "N/A",
                        Vehicle = $"{v.Year} {v.Make} {v.Model}",
                        LicensePlate = v.LicensePlate ?? "N/A",
                        Vin = v.VIN ?? "N/A",
                        LastServiceDate = v.LastServiceDate?.ToString("yyyy-MM-dd") ?? "N/A",
                        WorkOrderCount = v.WorkOrders?.Count ?? 0
                    })
                    .ToList();
            }

            // The grid is cleared on no results, so rows from an earlier search are not left
            // showing beside the "no vehicles" message.
            if (vehicles.Count == 0)
            {
                MessageBox.Show("No vehicles found matching your search.", "No Results",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                VehicleGrid.ItemsSource = null;
                return;
            }

            VehicleGrid.ItemsSource = vehicles;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading vehicle reports:\n\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BackToDashboard_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Flat, string-formatted projection used only as the grid's item type.
    /// </summary>
    private class VehicleReportRow
    {
        public string CustomerName { get; set; }
        public string Vehicle { get; set; }
        public string LicensePlate { get; set; }
        public string Vin { get; set; }
        public string LastServiceDate { get; set; }
        public int WorkOrderCount { get; set; }
    }
}
