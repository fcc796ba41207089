/*
 * Manages customer vehicles and their service histories in one window. A cloud-mode check at each
 * operation decides whether reads and writes go through a tenant API client or straight to an EF
 * Core database context. Construction fills the customer, technician and service-type combos, then
 * loads every vehicle into an in-memory list that ApplyFilters narrows by customer and search text
 * for the vehicle grid. Picking a grid row fills the vehicle form and sets _currentVehicle, which
 * decides whether a vehicle save updates or creates. Picking a vehicle in the service combo loads
 * its history, and picking a history row fills the service form and sets _currentServiceRecord for
 * the same update-or-create choice. Each save or delete reloads the affected list and clears the
 * matching form.
 */
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using WorkshopSuite.Services;
using WorkshopSuite.Models;

namespace WorkshopSuite.Views
{
    public partial class VehicleFleetWindow : Window
    {
        /// <summary>
        /// One client instance serves every cloud-mode call this window makes.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();

        /// <summary>
        /// Holds every vehicle from the last load; filtering runs over it in memory. It stays null
        /// until the first load finishes, and the filter handlers test for that before doing
        /// anything.
        /// </summary>
        private List<Vehicle> _allVehicles;
        /// <summary>
        /// The vehicle whose details are in the form. A VehicleId above zero makes
        /// SaveVehicleButton_Click update that vehicle; null makes it create a new one.
        /// </summary>
        private Vehicle _currentVehicle;
        /// <summary>
        /// Set only by LoadServiceRecordToForm and holds just the two ids. A positive
        /// ServiceRecordId turns the next service save into an update; ClearServiceForm resets it
        /// to null so the next save creates.
        /// </summary>
        private ServiceRecord _currentServiceRecord;
        private Vehicle _selectedVehicle;
        private ICollectionView _vehicleView;
        /// <summary>
        /// The customer to preselect in the filter combo; null selects the "All Customers" entry
        /// instead.
        /// </summary>
        private int? _initialCustomerId;

        /// <summary>
        /// Chains to the other constructor with no preselected customer.
        /// </summary>
        public VehicleFleetWindow() : this(null)
        {
        }

        public VehicleFleetWindow(int? initialCustomerId)
        {
            // Stored before LoadInitialData runs, because that method reads it when it chooses the
            // filter combo's first selection.
            _initialCustomerId = initialCustomerId;
            InitializeComponent();
            // LoadInitialData is async void, so the constructor returns at its first await and the
            // window can appear before the combos and grid are filled.
            LoadInitialData();
        }

        #region Initial Data Loading

        /// <summary>
        /// Fills the combos in a fixed order: customers, then the customer filter, technicians and
        /// service types, and finally vehicles. Because of this order, the filter combo already has
        /// a selection when LoadVehicles calls ApplyFilters. Any exception before LoadVehicles ends
        /// the whole load with one message and leaves the later combos empty.
        /// </summary>
        private async void LoadInitialData()
        {
            try
            {
                List<Customer> customers;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // API customers carry only a full name, so it is copied into FirstName and
                    // LastName is left empty. Each mapped customer is marked active and sorted by
                    // full name.
                    var apiCustomers = await _tenantApiClient.GetCustomersAsync(search: null);
                    customers = apiCustomers
                        .Select(c => new Customer
                        {
                            CustomerId = c.CustomerId,
                            FullName = c.FullName,
                            FirstName = c.FullName,
                            LastName = string.Empty,
                            IsActive = true
                        })
                        .OrderBy(c => c.FullName)
                        .ToList();
                }
                else
                {
                    // In local mode, only active customers are read, sorted by last name, so the
                    // two modes can list customers in different orders.
                    using var context = new WorkshopDbContext();
                    customers = await context.Customers
                        .Where(c => c.IsActive)
                        .OrderBy(c => c.LastName)
                        .ToListAsync();
                }

                // The member paths let DisplayVehicleDetails select a customer by CustomerId, and
                // they make the combo show FullName.
                CustomerCombo.ItemsSource = customers;
                CustomerCombo.DisplayMemberPath = nameof(Customer.FullName);
                CustomerCombo.SelectedValuePath = nameof(Customer.CustomerId);

                // The first filter entry uses CustomerId 0, which ApplyFilters reads as "no
                // customer filter".
                var customerFilterOptions = new List<object>
                {
                    new { CustomerId = 0, CustomerName = "All Customers" }
                };

                // Builds items with CustomerId and CustomerName for the filter combo. When
                // FullName is null, the name falls back to the first and last names joined by one
                // space.
                var customerList = customers
                    .Select(c => new
                    {
                        c.CustomerId,
                        CustomerName = c.FullName ?? c.FirstName + " " + c.LastName
                    })
                    .ToList();

                // The "All Customers" entry comes first in the combined list, so it is always at
                // index 0.
                var allCustomerItems = customerFilterOptions.Concat(customerList).ToList();
                CustomerFilterCombo.ItemsSource = allCustomerItems;

                // On first load, any selection handling triggered here returns early because
                // _allVehicles is still null. The selection takes effect when LoadVehicles calls
                // ApplyFilters.
                if (_initialCustomerId.HasValue)
                {
                    CustomerFilterCombo.SelectedValue = _initialCustomerId.Value;
                }
                else
                {
                    CustomerFilterCombo.SelectedIndex = 0;
                }

                List<Staff> technicians;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Asks the API for active staff only. Role text is parsed case-insensitively,
                    // and any entry whose role does not parse to Staff, Manager or Owner is
                    // dropped.
                    var apiStaff = await _tenantApiClient.GetStaffAsync(search: null, role: null, status: "active");
                    technicians = apiStaff
                        .Where(s => Enum.TryParse<StaffRole>(s.Role, ignoreCase: true, out var roleEnum) &&
                                    (roleEnum == StaffRole.Staff || roleEnum == StaffRole.Manager || roleEnum == StaffRole.Owner))
                        .Select(s => new Staff
                        {
                            StaffId = s.StaffId,
                            FirstName = s.FullName,
                            LastName = string.Empty,
                            Role = Enum.TryParse<StaffRole>(s.Role, ignoreCase: true, out var r) ? r : StaffRole.Staff
                        })
                        .OrderBy(s => s.FullName)
                        .ToList();
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // The local query keeps the same three roles, adds an IsActive check and
                    // orders by last name.
                    technicians = await context.Staff
                        .Where(s => s.IsActive && (s.Role == StaffRole.Staff || s.Role == StaffRole.Manager || s.Role == StaffRole.Owner))
                        .OrderBy(s => s.LastName)
                        .ToListAsync();
                }

                // StaffId as the selected value lets LoadServiceRecordToForm select a technician
                // by TechnicianId, and lets the save read the id back as an int.
                PerformedByCombo.ItemsSource = technicians;
                PerformedByCombo.DisplayMemberPath = nameof(Staff.FullName);
                PerformedByCombo.SelectedValuePath = nameof(Staff.StaffId);

                // Clear removes any items declared in markup, so the combo holds exactly the nine
                // strings below. A saved record stores the chosen string as ServiceType, and
                // LoadServiceRecordToForm selects it back by equality. A stored type not in this
                // list therefore leaves the combo with no selection.
                ServiceTypeCombo.Items.Clear();
                
                // Common vehicle service types
                ServiceTypeCombo.Items.Add("Oil Change");
                ServiceTypeCombo.Items.Add("Brake Service");
                ServiceTypeCombo.Items.Add("Tire Rotation");
                ServiceTypeCombo.Items.Add("Inspection");
                ServiceTypeCombo.Items.Add("Transmission Service");
                ServiceTypeCombo.Items.Add("Engine Repair");
                ServiceTypeCombo.Items.Add("Electrical");
                ServiceTypeCombo.Items.Add("Suspension");
                ServiceTypeCombo.Items.Add("Other");

                // LoadVehicles is async void and is not awaited, so this method's catch does not
                // see its errors; it reports them through its own catch.
                LoadVehicles();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading data: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on first load and after every vehicle save or delete, and replaces _allVehicles
        /// with a fresh list each time.
        /// </summary>
        private async void LoadVehicles()
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Cloud summaries become entities through MapVehicleSummaryToEntity, which
                    // attaches a stub Customer so customer-name search still works. The list keeps
                    // the order the API returns it in.
                    var vehicles = await _tenantApiClient.GetVehiclesAsync();
                    _allVehicles = vehicles.Select(MapVehicleSummaryToEntity).ToList();
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // Customer is included for the active-customer condition and for name search,
                    // so vehicles of inactive customers never appear in local mode. The result is
                    // ordered by make, then model.
                    _allVehicles = await context.Vehicles
                        .Include(v => v.Customer)
                        .Include(v => v.ServiceRecords)
                        .Where(v => v.Customer.IsActive)
                        .OrderBy(v => v.Make)
                        .ThenBy(v => v.Model)
                        .ToListAsync();
                }

                // The service combo always gets the whole list; only VehicleGrid is filtered.
                ServiceVehicleCombo.ItemsSource = _allVehicles;
                ApplyFilters();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading vehicles: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the history grid for one vehicle, newest service first. Both branches project into
        /// ServiceRecordDisplay, so the grid sees the same shape in either mode.
        /// </summary>
        private async void LoadServiceHistory(int vehicleId)
        {
            try
            {
                List<ServiceRecordDisplay> serviceHistory;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // The API's PerformedBy text is shown as is, or "Unknown" when it is blank or
                    // whitespace.
                    var apiRecords = await _tenantApiClient.GetServiceRecordsAsync(vehicleId);
                    serviceHistory = apiRecords
                        .OrderByDescending(r => r.ServiceDate)
                        .Select(sr => new ServiceRecordDisplay
                        {
                            ServiceRecordId = sr.ServiceRecordId,
                            VehicleId = sr.VehicleId,
                            ServiceDate = sr.ServiceDate,
                            ServiceDateFormatted = sr.ServiceDate.ToString("yyyy-MM-dd"),
                            ServiceType = sr.ServiceType,
                            Description = sr.Description,
                            MileageAtService = sr.MileageAtService,
                            Cost = sr.Cost,
                            PerformedBy = string.IsNullOrWhiteSpace(sr.PerformedBy) ? "Unknown" : sr.PerformedBy,
                            TechnicianId = sr.TechnicianId,
                            PartsUsed = sr.PartsUsed,
                            Notes = sr.Notes
                        })
                        .ToList();
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // Locally, PerformedBy is taken from the linked technician's FullName, or
                    // "Unknown" when there is none. The stored PerformedBy text is not read here.
                    serviceHistory = await context.ServiceRecords
                        .Include(sr => sr.Technician)
                        .Where(sr => sr.VehicleId == vehicleId)
                        .OrderByDescending(sr => sr.ServiceDate)
                        .Select(sr => new ServiceRecordDisplay
                        {
                            ServiceRecordId = sr.ServiceRecordId,
                            VehicleId = sr.VehicleId,
                            ServiceDate = sr.ServiceDate,
                            ServiceDateFormatted = sr.ServiceDate.ToString("yyyy-MM-dd"),
                            ServiceType = sr.ServiceType,
                            Description = sr.Description,
                            MileageAtService = sr.MileageAtService,
                            Cost = sr.Cost,
                            PerformedBy = sr.Technician != null ? sr.Technician.FullName : "Unknown",
                            TechnicianId = sr.TechnicianId,
                            PartsUsed = sr.PartsUsed,
                            Notes = sr.Notes
                        })
                        .ToListAsync();
                }

                // Replacing ItemsSource drops any selected row, so the service form keeps whatever
                // it held until something else clears or fills it.
                ServiceHistoryGrid.ItemsSource = serviceHistory;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading service history: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A flat row for the history grid. It carries the ids that editing and deleting need, plus
        /// a date string in yyyy-MM-dd form that the delete confirmation shows.
        /// </summary>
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

        /// <summary>
        /// This also fires when the selection is cleared, for example by ClearServiceForm; the type
        /// pattern skips the null case.
        /// </summary>
        private void ServiceHistoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ServiceHistoryGrid.SelectedItem is ServiceRecordDisplay record)
            {
                LoadServiceRecordToForm(record);
            }
        }

        /// <summary>
        /// Copies one history row into the service form. Null mileage or cost leave their boxes
        /// empty. Cost is shown with two decimals, so 45.5 appears as "45.50".
        /// </summary>
        private void LoadServiceRecordToForm(ServiceRecordDisplay record)
        {
            ServiceDatePicker.SelectedDate = record.ServiceDate;
            ServiceTypeCombo.SelectedItem = record.ServiceType;
            ServiceDescriptionBox.Text = record.Description;
            ServiceMileageBox.Text = record.MileageAtService?.ToString();
            ServiceCostBox.Text = record.Cost?.ToString("F2");

            // Clears the technician combo when the record has no technician, so the previous
            // record's choice does not carry over.
            if (record.TechnicianId.HasValue)
                PerformedByCombo.SelectedValue = record.TechnicianId.Value;
            else
                PerformedByCombo.SelectedIndex = -1;

            ServiceNotesBox.Text = record.Notes;

            PartsUsedBox.Text = record.PartsUsed;

            // Only the ids are kept, because SaveServiceButton_Click rebuilds every other field
            // from the form.
            _currentServiceRecord = new ServiceRecord
            {
                ServiceRecordId = record.ServiceRecordId,
                VehicleId = record.VehicleId
            };
        }

        /// <summary>
        /// Checks vehicle, date, service type and description in that order. The first missing one
        /// shows a warning and stops the save.
        /// </summary>
        private async void SaveServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceVehicleCombo.SelectedItem == null)
            {
                MessageBox.Show("Please select a vehicle first.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ServiceDatePicker.SelectedDate == null)
            {
                MessageBox.Show("Please select a service date.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ServiceTypeCombo.SelectedItem == null)
            {
                MessageBox.Show("Please select a service type.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(ServiceDescriptionBox.Text))
            {
                MessageBox.Show("Please enter a description.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The vehicle id comes from the service combo, not from _currentServiceRecord, so
                // the record is saved against whichever vehicle the combo currently shows.
                var vehicleId = ((NorveVo.Core.Models.Vehicle)ServiceVehicleCombo.SelectedItem).VehicleId;
                var serviceType = ServiceTypeCombo.SelectedItem?.ToString() ?? "";
                var description = ServiceDescriptionBox.Text?.Trim() ?? "";

                // Mileage and cost are parsed leniently: empty or unparsable text becomes null
                // with no warning. For example, "12,500" gives null mileage, because integer
                // parsing with default styles rejects group separators. TechnicianId is null when
                // no technician is selected.
                var request = new ServiceRecordUpsertDto
                {
                    ServiceDate = ServiceDatePicker.SelectedDate.Value,
                    ServiceType = serviceType,
                    Description = description,
                    MileageAtService = int.TryParse(ServiceMileageBox.Text, out var serviceMileage)
                        ? serviceMileage
                        : null,
                    Cost = decimal.TryParse(ServiceCostBox.Text, out var cost)
                        ? cost
                        : null,
                    TechnicianId = PerformedByCombo.SelectedValue as int?,
                    PerformedBy = PerformedByCombo.SelectedItem is NorveVo.Core.Models.Staff performer ? performer.FullName : "Unknown",
                    PartsUsed = string.IsNullOrWhiteSpace(PartsUsedBox.Text) ? null : PartsUsedBox.Text.Trim(),
                    Notes = string.IsNullOrWhiteSpace(ServiceNotesBox.Text) ? null : ServiceNotesBox.Text.Trim()
                };

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // An id above zero means the form was loaded from an existing record, so the
                    // record is updated; otherwise a new one is created under the selected
                    // vehicle.
                    if (_currentServiceRecord?.ServiceRecordId > 0)
                    {
                        await _tenantApiClient.UpdateServiceRecordAsync(vehicleId, _currentServiceRecord.ServiceRecordId, request);
                    }
                    else
                    {
                        await _tenantApiClient.CreateServiceRecordAsync(vehicleId, request);
                    }
                }
                else
                {
                    using var context = new WorkshopDbContext();

                    ServiceRecord record;
                    if (_currentServiceRecord?.ServiceRecordId > 0)
                    {
                        // If the stored record can no longer be found, the save stops with a
                        // message and nothing is written.
                        record = await context.ServiceRecords.FindAsync(_currentServiceRecord.ServiceRecordId);
                        if (record == null)
                        {
                            MessageBox.Show("Service record not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // The new record starts with placeholder values, and the assignments below
                        // overwrite every one of them before saving.
                        record = new ServiceRecord
                        {
                            VehicleId = vehicleId,
                            ServiceDate = DateTime.Now,
                            Notes = "",
                            PartsUsed = "",
                            Description = "",
                            ServiceType = "",
                            PerformedBy = ""
                        };
                        context.ServiceRecords.Add(record);
                    }

                    // Both new and existing records get the same field copy from the request, so
                    // the two paths store identical values.
                    record.ServiceDate = request.ServiceDate;
                    record.ServiceType = request.ServiceType;
                    record.Description = request.Description;
                    record.MileageAtService = request.MileageAtService;
                    record.Cost = request.Cost;
                    record.TechnicianId = request.TechnicianId;
                    record.PerformedBy = request.PerformedBy ?? "Unknown";
                    record.PartsUsed = request.PartsUsed;
                    record.Notes = request.Notes;

                    // LastServiceDate only moves forward. It is set when empty or when this
                    // record's date is later, so editing an older record leaves it unchanged.
                    // Deleting a service record in this window never lowers it, and this update
                    // runs only in local mode.
                    var vehicle = await context.Vehicles.FindAsync(vehicleId);
                    if (vehicle != null && (vehicle.LastServiceDate == null || record.ServiceDate > vehicle.LastServiceDate))
                        vehicle.LastServiceDate = record.ServiceDate;

                    // One SaveChangesAsync commits the record and the vehicle's date together.
                    await context.SaveChangesAsync();
                }

                MessageBox.Show("Service record saved successfully!", "Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                // Reloads the history of the vehicle just saved, then clears the form so the next
                // save creates a new record.
                LoadServiceHistory(vehicleId);
                ClearServiceForm();
            }
            catch (DbUpdateException dbEx)
            {
                // Walks to the innermost exception and shows its message rather than the outer
                // wrapper's.
                Exception innerException = dbEx;
                while (innerException.InnerException != null)
                    innerException = innerException.InnerException;

                MessageBox.Show($"Database Error:\n{innerException.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving service record:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Vehicle CRUD Operations

        /// <summary>
        /// Requires customer, make, model, year and VIN. Year and mileage go through int.Parse, so
        /// non-numeric text throws a FormatException, which the general catch reports as "Error
        /// saving vehicle".
        /// </summary>
        private async void SaveVehicleButton_Click(object sender, RoutedEventArgs e)
        {
            if (CustomerCombo.SelectedItem == null ||
                string.IsNullOrWhiteSpace(MakeBox.Text) ||
                string.IsNullOrWhiteSpace(ModelBox.Text) ||
                string.IsNullOrWhiteSpace(YearBox.Text) ||
                string.IsNullOrWhiteSpace(VINBox.Text))
            {
                MessageBox.Show("Please fill in all required fields (Customer, Make, Model, Year, VIN).",
                    "Validation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // VIN and plate are trimmed and uppercased. A blank plate is stored as an empty
                // string, blank mileage as 0, and blank colour, engine type, transmission or notes
                // as null.
                var request = new VehicleUpsertDto
                {
                    CustomerId = ((NorveVo.Core.Models.Customer)CustomerCombo.SelectedItem).CustomerId,
                    Make = MakeBox.Text.Trim(),
                    Model = ModelBox.Text.Trim(),
                    Year = int.Parse(YearBox.Text),
                    VIN = VINBox.Text.Trim().ToUpper(),
                    LicensePlate = string.IsNullOrWhiteSpace(LicensePlateBox.Text)
                        ? string.Empty
                        : LicensePlateBox.Text.Trim().ToUpper(),
                    Color = string.IsNullOrWhiteSpace(ColorBox.Text) ? null : ColorBox.Text.Trim(),
                    Mileage = string.IsNullOrWhiteSpace(MileageBox.Text) ? 0 : int.Parse(MileageBox.Text),
                    EngineType = string.IsNullOrWhiteSpace(EngineTypeCombo.Text) ? null : EngineTypeCombo.Text,
                    Transmission = string.IsNullOrWhiteSpace(TransmissionCombo.Text) ? null : TransmissionCombo.Text,
                    Notes = string.IsNullOrWhiteSpace(VehicleNotesBox.Text) ? null : VehicleNotesBox.Text.Trim()
                };

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // _currentVehicle is set by selecting a grid row and cleared by the Add button
                    // or after a save, so it alone decides update versus create.
                    if (_currentVehicle?.VehicleId > 0)
                    {
                        await _tenantApiClient.UpdateVehicleAsync(_currentVehicle.VehicleId, request);
                    }
                    else
                    {
                        await _tenantApiClient.CreateVehicleAsync(request);
                    }
                }
                else
                {
                    using var context = new WorkshopDbContext();

                    Vehicle vehicle;
                    if (_currentVehicle?.VehicleId > 0)
                    {
                        // If the vehicle can no longer be found, the save stops with a message and
                        // nothing is written.
                        vehicle = await context.Vehicles.FindAsync(_currentVehicle.VehicleId);
                        if (vehicle == null)
                        {
                            MessageBox.Show("Vehicle not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        vehicle = new Vehicle();
                        context.Vehicles.Add(vehicle);
                    }

                    vehicle.CustomerId = request.CustomerId;
                    vehicle.Make = request.Make;
                    vehicle.Model = request.Model;
                    vehicle.Year = request.Year;
                    vehicle.VIN = request.VIN;
                    // The fallbacks here never apply to requests built above, because LicensePlate
                    // and Mileage already have non-null values.
                    vehicle.LicensePlate = request.LicensePlate ?? string.Empty;
                    vehicle.Color = request.Color;
                    vehicle.Mileage = request.Mileage ?? 0;
                    vehicle.EngineType = request.EngineType;
                    vehicle.Transmission = request.Transmission;
                    vehicle.Notes = request.Notes;

                    await context.SaveChangesAsync();
                }

                MessageBox.Show("Vehicle saved successfully!", "Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                // The reload replaces every Vehicle object, so ClearVehicleDetails also drops the
                // reference to the old instance.
                LoadVehicles();
                ClearVehicleDetails();
            }
            catch (DbUpdateException dbEx)
            {
                Exception innerException = dbEx;
                while (innerException.InnerException != null)
                    innerException = innerException.InnerException;

                MessageBox.Show($"Database Error:\n{innerException.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving vehicle: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts a new service entry for the vehicle in the service combo. The form is cleared so
        /// the next save creates, and the date defaults to now.
        /// </summary>
        private void AddServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceVehicleCombo.SelectedItem == null)
            {
                MessageBox.Show("Please select a vehicle first.", "Information",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ClearServiceForm();
            ServiceDatePicker.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// A cleared grid selection, such as after ApplyFilters replaces the rows, leaves the form
        /// and _currentVehicle unchanged, so a later save still updates the vehicle last shown.
        /// </summary>
        private void VehicleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedVehicle = VehicleGrid.SelectedItem as Vehicle;
            if (_selectedVehicle != null)
            {
                DisplayVehicleDetails(_selectedVehicle);
            }
        }

        /// <summary>
        /// Makes this vehicle the edit target and copies its fields into the form. The customer is
        /// selected by id through the combo's SelectedValuePath.
        /// </summary>
        private void DisplayVehicleDetails(Vehicle vehicle)
        {
            _currentVehicle = vehicle;

            CustomerCombo.SelectedValue = vehicle.CustomerId;
            MakeBox.Text = vehicle.Make;
            ModelBox.Text = vehicle.Model;
            YearBox.Text = vehicle.Year.ToString();
            ColorBox.Text = vehicle.Color;
            VINBox.Text = vehicle.VIN;
            LicensePlateBox.Text = vehicle.LicensePlate;
            MileageBox.Text = vehicle.Mileage.ToString();
            EngineTypeCombo.Text = vehicle.EngineType;
            TransmissionCombo.Text = vehicle.Transmission;
            VehicleNotesBox.Text = vehicle.Notes;
        }

        /// <summary>
        /// Resets _currentVehicle so the next vehicle save creates a new vehicle, and empties every
        /// vehicle field.
        /// </summary>
        private void ClearVehicleDetails()
        {
            _currentVehicle = null;

            CustomerCombo.SelectedIndex = -1;
            MakeBox.Clear();
            ModelBox.Clear();
            YearBox.Clear();
            ColorBox.Clear();
            VINBox.Clear();
            LicensePlateBox.Clear();
            MileageBox.Clear();
            EngineTypeCombo.SelectedIndex = -1;
            TransmissionCombo.SelectedIndex = -1;
            VehicleNotesBox.Clear();
        }

        /// <summary>
        /// Skips filtering while vehicles are not loaded yet or when the combo has no selection.
        /// </summary>
        private void CustomerFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_allVehicles == null || CustomerFilterCombo.SelectedValue == null) return;
            ApplyFilters();
        }

        private void VehicleSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_allVehicles == null) return;
            ApplyFilters();
        }

        /// <summary>
        /// Combines the customer filter and the text search; either can be empty. The search is a
        /// case-insensitive substring match on make, model, VIN, plate, year, colour and customer
        /// names. For example, "20" matches any vehicle whose year contains those digits, such as
        /// 2018, as well as any VIN or plate containing "20".
        /// </summary>
        private void ApplyFilters()
        {
            if (_allVehicles == null) return;

            var filtered = _allVehicles.AsEnumerable();

            // Apply customer filter
            if (CustomerFilterCombo.SelectedValue != null)
            {
                // A value of 0 comes from the "All Customers" entry and leaves the list unfiltered
                // by customer.
                int customerId = Convert.ToInt32(CustomerFilterCombo.SelectedValue);
                if (customerId != 0)
                {
                    filtered = filtered.Where(v => v.CustomerId == customerId);
                }
            }

            // Apply search filter
            var searchText = VehicleSearchBox?.Text?.Trim().ToLower() ?? "";
            // Text that is empty or only whitespace after trimming applies no search filter.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(v =>
                    (v.Make?.ToLower().Contains(searchText) ?? false) ||
                    (v.Model?.ToLower().Contains(searchText) ?? false) ||
                    (v.VIN?.ToLower().Contains(searchText) ?? false) ||
                    (v.LicensePlate?.ToLower().Contains(searchText) ?? false) ||
                    v.Year.ToString().Contains(searchText) ||
                    (v.Color?.ToLower().Contains(searchText) ?? false) ||
                    (v.Customer?.FirstName?.ToLower().Contains(searchText) ?? false) ||
                    (v.Customer?.LastName?.ToLower().Contains(searchText) ?? false) ||
                    (v.Customer?.FullName?.ToLower().Contains(searchText) ?? false));
            }

            // The filtered sequence is turned into a list so the grid gets a fixed snapshot;
            // setting it also clears the grid's selection.
            VehicleGrid.ItemsSource = filtered.ToList();
        }
        /// <summary>
        /// Prepares the vehicle form for a new entry and moves focus to the customer combo, the
        /// first required field.
        /// </summary>
        private void AddVehicleButton_Click(object sender, RoutedEventArgs e)
        {
            _currentVehicle = null;
            ClearVehicleDetails();
            CustomerCombo.Focus();
        }

        /// <summary>
        /// Deletes the vehicle last shown in the form, which may differ from the grid's current
        /// selection.
        /// </summary>
        private async void DeleteVehicleButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVehicle == null)
            {
                MessageBox.Show("Please select a vehicle to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete this vehicle?\n\n{_currentVehicle.Year} {_currentVehicle.Make} {_currentVehicle.Model}\nVIN: {_currentVehicle.VIN}\n\nThis will also delete all service records for this vehicle.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        await _tenantApiClient.DeleteVehicleAsync(_currentVehicle.VehicleId);
                    }
                    else
                    {
                        using var context = new WorkshopDbContext();
                        // Loads service records and work orders together so both can be checked
                        // and removed in one context.
                        var vehicle = await context.Vehicles
                            .Include(v => v.ServiceRecords)
                            .Include(v => v.WorkOrders)
                            .FirstOrDefaultAsync(v => v.VehicleId == _currentVehicle.VehicleId);

                        if (vehicle == null)
                        {
                            MessageBox.Show("Vehicle not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Any linked work order blocks deletion completely, and nothing is
                        // changed.
                        if (vehicle.WorkOrders != null && vehicle.WorkOrders.Any())
                        {
                            MessageBox.Show(
                                "Cannot delete this vehicle because it has associated work orders.\n" +
                                "Please delete or reassign the work orders first.",
                                "Cannot Delete",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (vehicle.ServiceRecords != null && vehicle.ServiceRecords.Any())
                        {
                            // Service records are removed explicitly, in the same SaveChangesAsync
                            // as the vehicle.
                            context.ServiceRecords.RemoveRange(vehicle.ServiceRecords);
                        }

                        context.Vehicles.Remove(vehicle);
                        await context.SaveChangesAsync();
                    }

                    MessageBox.Show("Vehicle deleted successfully!", "Success",
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    // Reloads the vehicle list and clears the form, so the deleted vehicle is no
                    // longer the edit target.
                    LoadVehicles();
                    ClearVehicleDetails();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting vehicle: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Deletes the history row selected in the grid after a Yes/No confirmation that shows its
        /// date, type and description.
        /// </summary>
        private async void DeleteServiceButton_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceHistoryGrid.SelectedItem == null)
            {
                MessageBox.Show("Please select a service record to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The grid is filled only with ServiceRecordDisplay rows by LoadServiceHistory.
            var record = (ServiceRecordDisplay)ServiceHistoryGrid.SelectedItem;

            var result = MessageBox.Show(
                $"Are you sure you want to delete this service record?\n\n" +
                $"Date: {record.ServiceDateFormatted}\n" +
                $"Type: {record.ServiceType}\n" +
                $"Description: {record.Description}",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    int vehicleId;
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        // Cloud mode takes the vehicle id from the display row; local mode reads
                        // it from the stored record before removing it.
                        vehicleId = record.VehicleId;
                        await _tenantApiClient.DeleteServiceRecordAsync(vehicleId, record.ServiceRecordId);
                    }
                    else
                    {
                        using var context = new WorkshopDbContext();
                        var serviceRecord = await context.ServiceRecords.FindAsync(record.ServiceRecordId);

                        if (serviceRecord == null)
                        {
                            MessageBox.Show("Service record not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        vehicleId = serviceRecord.VehicleId;
                        context.ServiceRecords.Remove(serviceRecord);
                        await context.SaveChangesAsync();
                    }

                    MessageBox.Show("Service record deleted successfully!", "Success",
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    // Reloads the history of the vehicle that owned the record, then clears the
                    // form so no deleted id remains in _currentServiceRecord.
                    LoadServiceHistory(vehicleId);
                    ClearServiceForm();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting service record: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Resets _currentServiceRecord so the next service save creates a record. Clearing the
        /// grid selection raises SelectionChanged with no item, which the handler ignores.
        /// </summary>
        private void ClearServiceForm()
        {
            _currentServiceRecord = null;

            ServiceDatePicker.SelectedDate = null;
            ServiceTypeCombo.SelectedIndex = -1;
            ServiceDescriptionBox.Clear();
            ServiceMileageBox.Clear();
            ServiceCostBox.Clear();
            PerformedByCombo.SelectedIndex = -1;
            PartsUsedBox.Clear();
            ServiceNotesBox.Clear();

            ServiceHistoryGrid.SelectedItem = null;
        }

        #endregion

        /// <summary>
        /// Switching vehicles loads the new vehicle's history and clears the form, so a record id
        /// from the previous vehicle is not reused.
        /// </summary>
        private void ServiceVehicleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ServiceVehicleCombo.SelectedItem is Vehicle selectedVehicle)
            {
                LoadServiceHistory(selectedVehicle.VehicleId);
                ClearServiceForm();
            }
        }

        /// <summary>
        /// Turns an API vehicle summary into an entity for the grid and filters. The customer name
        /// goes into both FullName and FirstName with an empty LastName, matching how
        /// LoadInitialData maps API customers. ServiceRecords is left unset; history is loaded
        /// separately per vehicle.
        /// </summary>
        private static NorveVo.Core.Models.Vehicle MapVehicleSummaryToEntity(VehicleSummaryDto dto)
        {
            return new NorveVo.Core.Models.Vehicle
            {
                VehicleId = dto.VehicleId,
                CustomerId = dto.CustomerId,
                Customer = new NorveVo.Core.Models.Customer
                {
                    CustomerId = dto.CustomerId,
                    FullName = dto.CustomerName,
                    FirstName = dto.CustomerName,
                    LastName = string.Empty
                },
                Year = dto.Year,
                Make = dto.Make,
                Model = dto.Model,
                VIN = dto.Vin,
                LicensePlate = dto.LicensePlate,
                Color = dto.Color,
                Mileage = dto.Mileage,
                EngineType = dto.EngineType,
                Transmission = dto.Transmission,
                Notes = dto.Notes
            };
        }

        /// <summary>
        /// Closes this window.
        /// </summary>
        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
