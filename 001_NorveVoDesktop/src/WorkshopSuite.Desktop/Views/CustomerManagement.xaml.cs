/*
 * A window for listing, searching, editing and soft-deleting customers and their vehicles. Each
 * operation calls CloudModeHelper.IsCloudApiMode() at the moment it runs, then works either
 * through the TenantApiClient (the cloud API) or through a fresh local WorkshopDbContext.
 * Selecting a row in the customer grid fills the form and then loads that customer's vehicles.
 * Saving writes the customer, then optionally writes one vehicle, then reloads the list and clears
 * the form. _currentCustomer and _currentVehicle decide whether a save creates or updates. The API
 * client is owned by the window and disposed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    public partial class CustomerManagement : Window
    {
        /// <summary>
        /// Full list from the last LoadCustomers call; SearchBox_TextChanged filters this in
        /// memory, so searches only see data as of that load.
        /// </summary>
        private List<Customer>? _allCustomers;
        /// <summary>
        /// Customer being edited; null makes Save create a new one, and async loaders compare
        /// against it to drop results for a customer no longer selected.
        /// </summary>
        private Customer? _currentCustomer;
        private List<Vehicle>? _currentCustomerVehicles;
        /// <summary>
        /// Vehicle shown in the vehicle fields; a positive VehicleId makes Save update it, and in
        /// cloud mode its plate, colour, engine, transmission and notes are copied into the payload
        /// because the form has no boxes for them.
        /// </summary>
        private Vehicle? _currentVehicle;
        /// <summary>
        /// Keeps the merge request to one attempt per window, although LoadCustomers runs again
        /// after every save and delete.
        /// </summary>
        private bool _mergeChecked;
        /// <summary>
        /// Created with the window and disposed in OnClosed, so it must not be used after the
        /// window closes.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();

        public CustomerManagement()
        {
            InitializeComponent();
            // LoadCustomers is async void, so the constructor returns before the grid is filled;
            // load errors surface as message boxes inside it.
            LoadCustomers();
            // Full month name, two-digit day and four-digit year, formatted with the current
            // culture.
            SignatureDateText.Text = DateTime.Now.ToString("MMMM dd, yyyy");
        }

        protected override void OnClosed(EventArgs e)
        {
            _tenantApiClient.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Normalizes a phone number to extract the 10-digit North American number.
        /// Returns the original string if not a valid 10-digit number.
        /// </summary>
        private static string NormalizePhoneNumber(string? phoneNumber)
        {
            // Blank or null input returns an empty string rather than the input itself.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return string.Empty;

            // Extract all digits
            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

            // Handle North American format: strip country code 1, extract last 10 digits
            if (digits.Length == 11 && digits.StartsWith("1"))
            {
                // Example: "+1 (416) 555-0199" yields digits "14165550199", 11 digits with a
                // leading 1, so this keeps "4165550199". Longer inputs keep only their last ten
                // digits, and an 11-digit input not starting with 1 is also cut that way. Fewer
                // than ten digits returns the text as typed, so "555-0199" is stored unchanged
                // rather than as digits.
                digits = digits[1..]; // Remove leading 1
            }
            else if (digits.Length > 10)
            {
                digits = digits[^10..]; // Take last 10 digits if longer
            }

            // Return the 10-digit format, or original if not valid
            return digits.Length == 10 ? digits : phoneNumber;
        }

        /// <summary>
        /// Formats a phone number for display as +1-{NPA}-{NXX}-{XXXX}.
        /// </summary>
        private static string FormatPhoneNumber(string? phoneNumber)
        {
            // Uses the same digit rules as NormalizePhoneNumber, so a number shown in the form
            // normalizes back to the stored ten digits on save.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return string.Empty;

            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

            // Strip country code 1 if present
            if (digits.Length == 11 && digits.StartsWith("1"))
                digits = digits[1..];
            else if (digits.Length > 10)
                digits = digits[^10..];

            // Too few digits: the caller gets the original text, not a formatted one.
            if (digits.Length != 10)
                return phoneNumber;

            // Example: "4165550199" becomes "+1-416-555-0199". On save its digits "14165550199"
            // normalize back to "4165550199".
            return $"+1-{digits[..3]}-{digits.Substring(3, 3)}-{digits.Substring(6, 4)}";
        }

        /// <summary>
        /// Called from the constructor, SaveButton_Click and DeleteButton_Click without awaiting,
        /// so callers go on, for example to ClearForm, before the list refreshes. Both branches
        /// rebind the grid to the whole list, so any text left in SearchBox is not reapplied.
        /// </summary>
        private async void LoadCustomers()
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Merge duplicate profiles on first load
                    if (!_mergeChecked)
                    {
                        // Set before the await so a slow or failing merge is not retried. Its
                        // exceptions are swallowed so the list still loads.
                        _mergeChecked = true;
                        try { await _tenantApiClient.MergeCustomerDuplicatesAsync(); } catch { /* non-critical */ }
                    }

                    // Cloud: load customer summaries from the API.
                    var summaries = await _tenantApiClient.GetCustomersAsync();

                    // Summaries carry only a full name, so first and last names come from
                    // splitting it in BuildCustomerFromSummary, and the sort uses that split last
                    // name.
                    _allCustomers = summaries
                        .Select(BuildCustomerFromSummary)
                        .OrderBy(c => c.LastName)
                        .ToList();

                    CustomerGrid.ItemsSource = _allCustomers;
                }
                else
                {
                    // Desktop SQLite: query Payments per-customer via Invoice navigation
                    using var context = new WorkshopDbContext();

                    // Only active rows are loaded; DeleteButton_Click hides customers by clearing
                    // IsActive.
                    _allCustomers = await context.Customers
                        .Where(c => c.IsActive)
                        .OrderBy(c => c.LastName)
                        .ToListAsync();

                    // TotalSpent = sum of payments per customer (via Invoice)
                    var spentByCustomer = await context.Payments
                        .Include(p => p.Invoice)
                        .GroupBy(p => p.Invoice.CustomerId)
                        .Select(g => new { CustomerId = g.Key, Amount = g.Sum(p => p.Amount) })
                        .ToDictionaryAsync(x => x.CustomerId, x => x.Amount);

                    // Payments (grouped via their invoice's CustomerId) and vehicles are each
                    // aggregated in one grouped query rather than one query per customer.
                    // Customers with no payments or vehicles have no key in these dictionaries.
                    var vehicleCountByCustomer = await context.Vehicles
                        .GroupBy(v => v.CustomerId)
                        .Select(g => new { CustomerId = g.Key, Count = g.Count() })
                        .ToDictionaryAsync(x => x.CustomerId, x => x.Count);

                    foreach (var c in _allCustomers)
                    {
                        // Missing keys become 0. Example: payments of 50 and 25 on two invoices of
                        // customer 7 give TotalSpent 75, replacing whatever value was loaded for
                        // that column.
                        c.TotalSpent = spentByCustomer.TryGetValue(c.CustomerId, out var spent) ? spent : 0m;
                        c.VehicleCount = vehicleCountByCustomer.TryGetValue(c.CustomerId, out var vc) ? vc : 0;
                    }

                    CustomerGrid.ItemsSource = _allCustomers;
                }
            }
            catch (TaskCanceledException)
            {
                MessageBox.Show(
                    "Error loading customers: request timed out. Please try again.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error loading customers: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Also raised when the selection is cleared or ItemsSource is replaced; then SelectedItem
        /// is not a Customer and nothing happens. _currentCustomer is set before awaiting so a
        /// later selection can invalidate this load.
        /// </summary>
        private async void CustomerGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomerGrid.SelectedItem is Customer customer)
            {
                _currentCustomer = customer;
                try
                {
                    await LoadCustomerToFormAsync(customer);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading customer: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private async Task LoadCustomerToFormAsync(Customer customer)
        {
            // In cloud mode the grid item is a summary without address or notes, so the full
            // detail is fetched. In local mode the grid item is already a complete entity.
            if (CloudModeHelper.IsCloudApiMode())
                customer = BuildCustomerFromDetail(await _tenantApiClient.GetCustomerAsync(customer.CustomerId));
            // Example: select A, then B before A's detail arrives; A's continuation sees
            // _currentCustomer is B and returns without touching the form.
            if (_currentCustomer?.CustomerId != customer.CustomerId)
                return; // another customer was selected while this one loaded
            FirstNameBox.Text = customer.FirstName;
            LastNameBox.Text = customer.LastName;
            EmailBox.Text = customer.Email;
            // Shown formatted; SaveButton_Click normalizes it back before storing.
            PhoneBox.Text = FormatPhoneNumber(customer.PhoneNumber);
            AddressBox.Text = customer.Address;
            CityBox.Text = customer.City;
            ProvinceBox.Text = customer.Province;
            PostalCodeBox.Text = customer.PostalCode;
            NotesBox.Text = customer.Notes;
            // Vehicles load after the customer fields; the signature pad is reset only once that
            // finishes.
            await LoadCustomerVehiclesAsync(customer.CustomerId);
            // Clear signature for new visit
            SignatureCanvas.Strokes.Clear();
            SignatureDateText.Text = DateTime.Now.ToString("MMMM dd, yyyy");
        }

        /// <summary>
        /// Clears text only; callers reset _currentVehicle themselves where needed.
        /// </summary>
        private void ClearVehicleFields()
        {
            VehicleMakeBox.Clear();
            VehicleModelBox.Clear();
            VINBox.Clear();
            VehicleYearBox.Clear();
            MileageBox.Clear();
        }

        /// <summary>
        /// Nulling _currentCustomer makes the next Save create a new customer. Clearing
        /// CustomerGrid's selection last raises SelectionChanged, which ignores a null item.
        /// </summary>
        private void ClearForm()
        {
            _currentCustomer = null;
            FirstNameBox.Clear();
            LastNameBox.Clear();
            EmailBox.Clear();
            PhoneBox.Clear();
            AddressBox.Clear();
            CityBox.Clear();
            ProvinceBox.Clear();
            PostalCodeBox.Clear();
            NotesBox.Clear();
            ClearVehicleFields();
            CustomerVehiclesGrid.ItemsSource = null;
            // Clearing the vehicle selection raises CustomerVehiclesGrid_SelectionChanged, which
            // also clears the fields and _currentVehicle.
            CustomerVehiclesGrid.SelectedItem = null;
            _currentCustomerVehicles = null;
            _currentVehicle = null;
            // Clear signature
            SignatureCanvas.Strokes.Clear();
            SignatureDateText.Text = DateTime.Now.ToString("MMMM dd, yyyy");
            CustomerGrid.SelectedItem = null;
        }

        /// <summary>
        /// Clears only the strokes; the date text is left as is.
        /// </summary>
        private void ClearSignature_Click(object sender, RoutedEventArgs e)
        {
            SignatureCanvas.Strokes.Clear();
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
            FirstNameBox.Focus();
        }

        /// <summary>
        /// selectVehicleId lets SaveButton_Click keep the just-saved vehicle selected; if it is
        /// absent or not found, the first vehicle is chosen.
        /// </summary>
        private async Task LoadCustomerVehiclesAsync(int customerId, int? selectVehicleId = null)
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Cloud: load vehicles for this customer from the API.
                    var summaries = await _tenantApiClient.GetVehiclesAsync(customerId, null);

                    // Both branches sort by make then model, so the first vehicle is the same
                    // whichever source is used.
                    _currentCustomerVehicles = summaries
                        .Select(BuildVehicleFromSummary)
                        .OrderBy(v => v.Make)
                        .ThenBy(v => v.Model)
                        .ToList();
                }
                else
                {
                    using var context = new WorkshopDbContext();

                    // This query runs synchronously with ToList, unlike the cloud branch.
                    _currentCustomerVehicles = context.Vehicles
                        .Where(v => v.CustomerId == customerId)
                        .OrderBy(v => v.Make)
                        .ThenBy(v => v.Model)
                        .ToList();
                }

                CustomerVehiclesGrid.ItemsSource = _currentCustomerVehicles;

                // With no vehicles, _currentVehicle is null, so a Save with vehicle fields filled
                // creates a new vehicle.
                if (_currentCustomerVehicles == null || _currentCustomerVehicles.Count == 0)
                {
                    _currentVehicle = null;
                    ClearVehicleFields();
                    return;
                }

                Vehicle? vehicleToSelect = null;

                if (selectVehicleId.HasValue)
                {
                    vehicleToSelect = _currentCustomerVehicles.FirstOrDefault(v => v.VehicleId == selectVehicleId.Value);
                }

                // Example: sorted ids [12, 9] with selectVehicleId 30 not present selects vehicle
                // 12.
                vehicleToSelect ??= _currentCustomerVehicles[0];
                // Setting SelectedItem raises SelectionChanged only if the item changes, so the
                // explicit PopulateVehicleFields call fills the fields even when the same vehicle
                // was already selected.
                CustomerVehiclesGrid.SelectedItem = vehicleToSelect;
                PopulateVehicleFields(vehicleToSelect);
            }
            catch (Exception ex)
            {
                // On failure the grid is bound to an empty list so the previous customer's
                // vehicles do not remain on screen.
                MessageBox.Show($"Error loading vehicles: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                _currentCustomerVehicles = new List<Vehicle>();
                CustomerVehiclesGrid.ItemsSource = _currentCustomerVehicles;
                _currentVehicle = null;
                ClearVehicleFields();
            }
        }

        private void PopulateVehicleFields(Vehicle? vehicle)
        {
            if (vehicle == null)
            {
                _currentVehicle = null;
                ClearVehicleFields();
                return;
            }

            _currentVehicle = vehicle;
            VehicleMakeBox.Text = vehicle.Make;
            VehicleModelBox.Text = vehicle.Model;
            VINBox.Text = vehicle.VIN;
            // Zero or negative values show as empty. On save an empty box fails TryParse, so the
            // stored year or mileage is left unchanged.
            VehicleYearBox.Text = vehicle.Year > 0 ? vehicle.Year.ToString() : string.Empty;
            MileageBox.Text = vehicle.Mileage > 0 ? vehicle.Mileage.ToString() : string.Empty;
        }

        /// <summary>
        /// Also raised when ItemsSource is replaced or set to null, which lands in the else branch.
        /// </summary>
        private void CustomerVehiclesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomerVehiclesGrid.SelectedItem is Vehicle vehicle)
            {
                PopulateVehicleFields(vehicle);
            }
            else
            {
                _currentVehicle = null;
                ClearVehicleFields();
            }
        }

        /// <summary>
        /// Requires a selected customer because the fleet window is opened for one CustomerId.
        /// </summary>
        private void OpenVehicleFleet_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCustomer == null)
            {
                MessageBox.Show("Please select a customer first.",
                    "No Customer Selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var fleetWindow = new VehicleFleetWindow(_currentCustomer.CustomerId);
            // Show is non-modal; nothing here reloads vehicles when the fleet window closes.
            fleetWindow.Show();
        }

        /// <summary>
        /// First, required fields are checked in order. Then either the cloud or local path saves
        /// the customer and optional vehicle, and both paths end by reloading the list and clearing
        /// the form.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation
            if (string.IsNullOrWhiteSpace(FirstNameBox.Text))
            {
                // Checks stop at the first empty required field and move focus to it.
                MessageBox.Show("First name is required!", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                FirstNameBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(LastNameBox.Text))
            {
                MessageBox.Show("Last name is required!", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                LastNameBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(EmailBox.Text))
            {
                MessageBox.Show("Email is required!", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                EmailBox.Focus();
                return;
            }

            // Only non-blank is required; digits are not checked, so short numbers are saved as
            // typed by NormalizePhoneNumber.
            if (string.IsNullOrWhiteSpace(PhoneBox.Text))
            {
                MessageBox.Show("Phone number is required!", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                PhoneBox.Focus();
                return;
            }

            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // --- Cloud path: customer upsert ---
                    var payload = new Models.CustomerUpsertDto
                    {
                        FirstName = FirstNameBox.Text.Trim(),
                        LastName = LastNameBox.Text.Trim(),
                        Email = EmailBox.Text.Trim(),
                        PhoneNumber = NormalizePhoneNumber(PhoneBox.Text),
                        Address = AddressBox.Text?.Trim(),
                        City = CityBox.Text?.Trim(),
                        Province = ProvinceBox.Text?.Trim(),
                        PostalCode = PostalCodeBox.Text?.Trim(),
                        Notes = NotesBox.Text?.Trim()
                    };

                    // Id 0 is also treated as new, covering a Customer object that was never
                    // saved.
                    if (_currentCustomer == null || _currentCustomer.CustomerId == 0)
                    {
                        var created = await _tenantApiClient.CreateCustomerAsync(payload);
                        // Replacing _currentCustomer with the returned detail gives the vehicle
                        // payload the server's CustomerId.
                        _currentCustomer = BuildCustomerFromDetail(created);
                    }
                    else
                    {
                        var updated = await _tenantApiClient.UpdateCustomerAsync(_currentCustomer.CustomerId, payload);
                        _currentCustomer = BuildCustomerFromDetail(updated);
                    }

                    // --- Vehicle upsert (if vehicle fields filled in) ---
                    if (!string.IsNullOrWhiteSpace(VehicleMakeBox.Text) || !string.IsNullOrWhiteSpace(VINBox.Text))
                    {
                        // Reached only when make or VIN has text; a model alone does not save a
                        // vehicle. Properties without form boxes come from _currentVehicle, or are
                        // null for a new vehicle.
                        var vehiclePayload = new Models.VehicleUpsertDto
                        {
                            CustomerId = _currentCustomer.CustomerId,
                            Make = VehicleMakeBox.Text?.Trim() ?? string.Empty,
                            Model = VehicleModelBox.Text?.Trim() ?? string.Empty,
                            VIN = VINBox.Text?.Trim() ?? string.Empty,
                            LicensePlate = _currentVehicle?.LicensePlate,
                            Color = _currentVehicle?.Color,
                            EngineType = _currentVehicle?.EngineType,
                            Transmission = _currentVehicle?.Transmission,
                            Notes = _currentVehicle?.Notes
                        };

                        // An empty or non-numeric year or mileage is simply not set on the
                        // payload.
                        if (int.TryParse(VehicleYearBox.Text, out var vYear))
                            vehiclePayload.Year = vYear;
                        if (int.TryParse(MileageBox.Text, out var vMileage))
                            vehiclePayload.Mileage = vMileage;

                        // A positive id updates the existing vehicle; otherwise a new one is
                        // created under the saved customer.
                        if (_currentVehicle != null && _currentVehicle.VehicleId > 0)
                        {
                            await _tenantApiClient.UpdateVehicleAsync(_currentVehicle.VehicleId, vehiclePayload);
                        }
                        else
                        {
                            await _tenantApiClient.CreateVehicleAsync(vehiclePayload);
                        }

                        // No selectVehicleId is passed, so the first vehicle in make and model
                        // order becomes selected.
                        await LoadCustomerVehiclesAsync(_currentCustomer.CustomerId);
                    }

                    MessageBox.Show("Customer saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Not awaited; ClearForm runs right away while the list reloads.
                    LoadCustomers();
                    ClearForm();
                    return;
                }

                // One context serves both the customer and vehicle writes in this path.
                using var context = new WorkshopDbContext();

                Customer customer;

                // Unlike the cloud path, only null is checked here, not CustomerId 0.
                if (_currentCustomer == null)
                {
                    // NEW CUSTOMER
                    customer = new Customer
                    {
                        CreatedDate = DateTime.Now,
                        LastVisit = DateTime.Now,
                        IsActive = true,
                        TotalVisits = 0,
                        TotalSpent = 0
                    };
                    // Added before fields are set; the tracked entity receives its generated
                    // CustomerId on SaveChangesAsync.
                    context.Customers.Add(customer);
                }
                else
                {
                    // EXISTING CUSTOMER
                    customer = await context.Customers.FirstOrDefaultAsync(c => c.CustomerId == _currentCustomer.CustomerId);
                    // The customer may no longer exist in the database; nothing is saved and the
                    // form is kept.
                    if (customer == null)
                    {
                        MessageBox.Show("Customer not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Update/Set all fields
                customer.FirstName = FirstNameBox.Text.Trim();
                customer.LastName = LastNameBox.Text.Trim();
                // FullName is stored joined with a space; the delete confirmation shows it.
                customer.FullName = customer.FirstName + " " + customer.LastName;
                customer.Email = EmailBox.Text.Trim();
                customer.PhoneNumber = NormalizePhoneNumber(PhoneBox.Text);
                customer.Address = AddressBox.Text?.Trim();
                customer.City = CityBox.Text?.Trim();
                customer.Province = ProvinceBox.Text?.Trim();
                customer.PostalCode = PostalCodeBox.Text?.Trim();
                customer.Notes = NotesBox.Text?.Trim();

                // Saving the customer first gives a new customer its CustomerId before the
                // vehicle's CustomerId is assigned from it.
                await context.SaveChangesAsync();

                // --- Vehicle save (SQLite path) ---
                if (!string.IsNullOrWhiteSpace(VehicleMakeBox.Text) || !string.IsNullOrWhiteSpace(VINBox.Text))
                {
                    Vehicle vehicle;

                    if (_currentVehicle != null && _currentVehicle.VehicleId > 0)
                    {
                        // EXISTING VEHICLE
                        var existingVehicle = await context.Vehicles
                            .FirstOrDefaultAsync(v => v.VehicleId == _currentVehicle.VehicleId);

                        // If the id no longer exists, a new vehicle with id 0 is created instead.
                        vehicle = existingVehicle ?? new Vehicle { CustomerId = customer.CustomerId };
                    }
                    else
                    {
                        // NEW VEHICLE
                        vehicle = new Vehicle
                        {
                            CustomerId = customer.CustomerId
                        };
                    }

                    // Add if brand new (VehicleId == 0 and not tracked)
                    if (vehicle.VehicleId == 0 && context.Entry(vehicle).State == EntityState.Detached)
                    {
                        // A vehicle found by this context is already tracked, so only a new one is
                        // added here.
                        context.Vehicles.Add(vehicle);
                    }

                    // Assigned again so an existing vehicle becomes owned by this customer even if
                    // it had another CustomerId.
                    vehicle.CustomerId = customer.CustomerId;
                    vehicle.Make = VehicleMakeBox.Text?.Trim() ?? "";
                    vehicle.Model = VehicleModelBox.Text?.Trim() ?? "";
                    vehicle.VIN = VINBox.Text?.Trim() ?? "";

                    // An empty or non-numeric year or mileage keeps the vehicle's current value.
                    if (int.TryParse(VehicleYearBox.Text, out var vYear))
                        vehicle.Year = vYear;

                    if (int.TryParse(MileageBox.Text, out var vMileage))
                        vehicle.Mileage = vMileage;

                    await context.SaveChangesAsync();
                    // SaveChangesAsync has set VehicleId for a new vehicle, so the saved vehicle
                    // is the one selected.
                    await LoadCustomerVehiclesAsync(customer.CustomerId, vehicle.VehicleId);
                }

                MessageBox.Show("Customer saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // Not awaited, as in the cloud path.
                LoadCustomers();
                ClearForm();
            }
            catch (Exception ex)
            {
                // Show the innermost exception
                while (ex.InnerException != null)
                {
                    // Database errors from SaveChangesAsync commonly wrap the provider's
                    // exception, so the innermost message is the one shown.
                    ex = ex.InnerException;
                }
                MessageBox.Show(
                    $"Error saving customer:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cloud mode delegates deletion to the API; local mode only marks the row inactive.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCustomer == null)
            {
                MessageBox.Show("Please select a customer to delete!", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete {_currentCustomer.FullName}?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Answering No leaves everything unchanged.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        await _tenantApiClient.DeleteCustomerAsync(_currentCustomer.CustomerId);
                        MessageBox.Show("Customer deleted successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadCustomers();
                        ClearForm();
                        return;
                    }

                    using var context = new WorkshopDbContext();

                    // If no row matches, nothing happens and no message is shown.
                    var customer = await context.Customers.FirstOrDefaultAsync(c => c.CustomerId == _currentCustomer.CustomerId);

                    if (customer != null)
                    {
                        // Soft delete - just set IsActive to false
                        customer.IsActive = false;
                        // The row, its vehicles and its payments stay; LoadCustomers filters on
                        // IsActive, so the customer just drops out of the list.
                        await context.SaveChangesAsync();

                        MessageBox.Show("Customer deleted successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadCustomers();
                        ClearForm();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting customer: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Names and email match case-insensitively because both sides are lowercased. The phone is
        /// compared against its stored text, so "416" matches "4165550199", but "+1-416" does not.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Before the first load completes there is nothing to filter.
            if (_allCustomers == null) return;

            var searchText = SearchBox.Text?.ToLower() ?? "";

            // Whitespace-only text restores the full list.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                CustomerGrid.ItemsSource = _allCustomers;
                return;
            }

            var filtered = _allCustomers.Where(c =>
                (c.FirstName?.ToLower().Contains(searchText) ?? false) ||
                (c.LastName?.ToLower().Contains(searchText) ?? false) ||
                (c.Email?.ToLower().Contains(searchText) ?? false) ||
                (c.PhoneNumber?.Contains(searchText) ?? false)
            ).ToList();

            CustomerGrid.ItemsSource = filtered;
        }

        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static Customer BuildCustomerFromSummary(Models.CustomerSummaryDto dto)
        {
            // Splits at the first space into at most two parts: "Mary Ann Lee" gives first name
            // "Mary" and last name "Ann Lee". A single word gives an empty last name, which sorts
            // first.
            var parts = dto.FullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var firstName = parts.Length > 0 ? parts[0] : string.Empty;
            var lastName = parts.Length > 1 ? parts[1] : string.Empty;

            return new Customer
            {
                CustomerId = dto.CustomerId,
                FirstName = firstName,
                LastName = lastName,
                FullName = dto.FullName,
                Email = dto.Email,
                PhoneNumber = dto.Phone,
                CreatedDate = dto.CreatedDate,
                TotalSpent = dto.TotalSpent,
                VehicleCount = dto.VehicleCount,
                IsActive = true
            };
        }

        /// <summary>
        /// Trimming FullName avoids a trailing space when LastName is empty. TotalSpent and
        /// VehicleCount are not in the detail and stay at their defaults.
        /// </summary>
        private static Customer BuildCustomerFromDetail(Models.CustomerDetailDto dto)
        {
            return new Customer
            {
                CustomerId = dto.CustomerId,
                FirstName = dto.FirstName,
                LastName = dto.LastName,
                FullName = $"{dto.FirstName} {dto.LastName}".Trim(),
                Email = dto.Email,
                PhoneNumber = dto.Phone,
                Address = dto.Address,
                City = dto.City,
                Province = dto.Province,
                PostalCode = dto.PostalCode,
                Notes = dto.Notes,
                CreatedDate = dto.CreatedDate,
                LastVisit = dto.LastVisit,
                IsActive = true
            };
        }

        /// <summary>
        /// The DTO's Vin maps to VIN; all other properties copy across by the same name.
        /// </summary>
        private static Vehicle BuildVehicleFromSummary(Models.VehicleSummaryDto dto)
        {
            return new Vehicle
            {
                VehicleId = dto.VehicleId,
                CustomerId = dto.CustomerId,
                Make = dto.Make,
                Model = dto.Model,
                Year = dto.Year,
                VIN = dto.Vin,
                LicensePlate = dto.LicensePlate,
                Color = dto.Color,
                Mileage = dto.Mileage,
                EngineType = dto.EngineType,
                Transmission = dto.Transmission,
                Notes = dto.Notes
            };
        }
    }
}
