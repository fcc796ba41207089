/*
 * Lets a user create or edit one work order in a modal window, backed either by the tenant API
 * client (when CloudModeHelper reports cloud mode) or directly by WorkshopDbContext. The
 * constructor binds the item grid and shows empty totals. Once the window has loaded, it fills the
 * customer, technician and status lists, then loads the existing order if an id was given. The
 * fields _items, taxRate and discountRate are shared by loading, editing, CalculateTotals and
 * saving. The rates are kept as percentages (5 means 5%): the API path divides by 100 when saving
 * and multiplies by 100 when loading, while the local database path stores the percentage
 * unchanged.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;

namespace WorkshopSuite.Views
{
    public partial class WorkOrderDetailWindow : Window
    {
        /// <summary>
        /// One client instance serves every cloud call this window makes: lookups, order detail,
        /// vehicle lists and the final create or update.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();
        /// <summary>
        /// A null id means a new order. It decides whether the Loaded handler fetches an existing
        /// order and whether saving creates or updates.
        /// </summary>
        private int? _workOrderId;
        /// <summary>
        /// This list is the grid's ItemsSource. A plain List raises no change notifications, so
        /// every add, remove or reload below is followed by ItemsGrid.Items.Refresh() and
        /// CalculateTotals().
        /// </summary>
        private List<WorkOrderItemDisplay> _items = new List<WorkOrderItemDisplay>();
        /// <summary>
        /// Both rates are percentages, not fractions. CalculateTotals overwrites them from the text
        /// boxes on every run, so after the first recalculation the boxes are what actually decides
        /// them.
        /// </summary>
        private decimal taxRate = 5.0m;
        private decimal discountRate = 0.0m;
        /// <summary>
        /// Tracks the in-flight cloud vehicle fetch started by a customer selection. It is
        /// cancelled and replaced on each new selection, and LoadWorkOrderDataAsync also cancels it
        /// so its own list is kept.
        /// </summary>
        private CancellationTokenSource _vehicleLoadCts;

        public WorkOrderDetailWindow(int? workOrderId = null)
        {
            // Generated controls exist only after this call, so every control access in the
            // constructor comes after it.
            InitializeComponent();
            _workOrderId = workOrderId;
            _items = new List<WorkOrderItemDisplay>();

            // Set default values
            if (TaxRateBox != null)
                TaxRateBox.Text = "5";
            // Setting these texts raises the rate TextChanged handlers, which do nothing yet
            // because IsLoaded is still false. The CalculateTotals call at the end of the
            // constructor reads the boxes directly instead.
            if (DiscountRateBox != null)
                DiscountRateBox.Text = "0";

            // Load data after window is fully loaded
            Loaded += async (_, __) =>
            {
                // Lookups load first so that the SelectedValue assignments in
                // LoadWorkOrderDataAsync can find matching items in the combo lists.
                // LoadInitialDataAsync reports its own errors and never throws, so an existing
                // order is still loaded even if a lookup failed.
                await LoadInitialDataAsync();

                if (_workOrderId.HasValue)
                {
                    await LoadWorkOrderDataAsync();
                }
                else
                {
                    // Default to today for new work orders
                    if (CreatedDatePicker != null)
                        CreatedDatePicker.SelectedDate = DateTime.Now;
                }
            };

            // Set ItemsSource for DataGrid
            if (ItemsGrid != null)
                ItemsGrid.ItemsSource = _items;

            // Initial totals calculation
            CalculateTotals();
        }

        /// <summary>
        /// Fills the customer, technician and status combos. In cloud mode the summary DTOs are
        /// mapped into Customer and Staff entities, so both branches hand the combos the same
        /// object types. Cloud lists are sorted by FullName and local lists by LastName. Any
        /// failure is shown in a message box and swallowed.
        /// </summary>
        private async Task LoadInitialDataAsync()
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var customersDtos = await _tenantApiClient.GetCustomersAsync();
                    var customers = customersDtos
                        .Select(MapCustomerSummaryToEntity)
                        .OrderBy(c => c.FullName)
                        .ToList();
                    CustomerCombo.ItemsSource = customers;

                    // Only staff whose role string parses case-insensitively to Technician or
                    // SeniorTechnician are kept. Unparseable role strings are dropped here, before
                    // the mapper's fallback role is ever used.
                    var staffDtos = await _tenantApiClient.GetStaffAsync(null, null, "active");
                    var technicians = staffDtos
                        .Where(s => Enum.TryParse<StaffRole>(s.Role, true, out var role)
                            && (role == StaffRole.Technician || role == StaffRole.SeniorTechnician))
                        .Select(MapStaffSummaryToEntity)
                        .OrderBy(s => s.FullName)
                        .ToList();
                    TechnicianCombo.ItemsSource = technicians;
                }
                else
                {
                    // ToList materialises each query before the context is disposed, so the combos
                    // hold detached entity objects.
                    using (var context = new WorkshopDbContext())
                    {
                        var customers = context.Customers
                            .Where(c => c.IsActive)
                            .OrderBy(c => c.LastName)
                            .ToList();
                        CustomerCombo.ItemsSource = customers;

                        var technicians = context.Staff
                            .Where(s => s.IsActive && (s.Role == StaffRole.Technician || s.Role == StaffRole.SeniorTechnician))
                            .OrderBy(s => s.LastName)
                            .ToList();
                        TechnicianCombo.ItemsSource = technicians;
                    }
                }

                // The combo items are the raw enum values. Selecting index 0 makes the first
                // declared status the default for a new order, and it fires
                // StatusCombo_SelectionChanged so the badge is coloured right away.
                StatusCombo.ItemsSource = Enum.GetValues(typeof(WorkOrderStatus));
                StatusCombo.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading data: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Populates every field for _workOrderId from the API or the database, replaces _items
        /// with the order's lines and recalculates totals. The cloud branch returns early. In the
        /// local branch a missing order returns silently, leaving the new-order header and defaults
        /// in place. Errors are shown and swallowed.
        /// </summary>
        private async Task LoadWorkOrderDataAsync()
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var detail = await _tenantApiClient.GetWorkOrderAsync(_workOrderId!.Value);

                    HeaderTitle.Text = "Edit Work Order";
                    WorkOrderNumberText.Text = $"WO #: {detail.WorkOrderNumber}";

                    CustomerCombo.SelectedValue = detail.CustomerId;
                    _vehicleLoadCts?.Cancel(); // the list below replaces the one the customer change started loading
                    // CustomerCombo_SelectionChanged assigns its vehicle list only when its token
                    // was not cancelled, so after the cancel above this list and the VehicleId
                    // selection that follows are not overwritten.
                    var vehiclesDto = await _tenantApiClient.GetVehiclesAsync(detail.CustomerId);
                    var vehicles = vehiclesDto.Select(MapVehicleSummaryToEntity).ToList();
                    VehicleCombo.ItemsSource = vehicles;
                    VehicleCombo.SelectedValue = detail.VehicleId;
                    CreatedDatePicker.SelectedDate = detail.CreatedDate;
                    ScheduledDatePicker.SelectedDate = detail.ScheduledDate;
                    TechnicianCombo.SelectedValue = detail.AssignedTechnicianId;
                    // Status strings are matched case-insensitively. Text that matches no member
                    // falls back to default(WorkOrderStatus), the enum's zero value.
                    StatusCombo.SelectedItem = Enum.TryParse<WorkOrderStatus>(detail.Status, true, out var statusValue)
                        ? statusValue
                        : default(WorkOrderStatus);
                    DescriptionBox.Text = detail.Description;
                    CustomerConcernsBox.Text = detail.CustomerConcerns;
                    TechnicianNotesBox.Text = detail.TechnicianNotes;
                    InternalNotesBox.Text = detail.InternalNotes;
                    // Mileage is written after the vehicle selection because
                    // VehicleCombo_SelectionChanged prefills MileageIn from the vehicle. The
                    // stored reading then replaces that prefill.
                    MileageInBox.Text = detail.MileageIn?.ToString();
                    MileageOutBox.Text = detail.MileageOut?.ToString();
                    IsEstimateCheck.IsChecked = detail.IsEstimate;
                    CustomerApprovedCheck.IsChecked = detail.CustomerApproved;

                    // The API carries rates as fractions. For example, 0.05 becomes 5 and shows as
                    // "5.00". Because the window is loaded by now, setting the boxes triggers the
                    // TextChanged handlers and a recalculation.
                    taxRate = detail.TaxRate * 100;
                    discountRate = detail.DiscountRate * 100;
                    TaxRateBox.Text = taxRate.ToString("F2");
                    DiscountRateBox.Text = discountRate.ToString("F2");

                    _items.Clear();
                    foreach (var item in detail.Items)
                    {
                        // Item types are turned into exact enum names, because CalculateTotals and
                        // the local save compare against "Part" and "Labor" literally. Unknown
                        // types become Part.
                        var normalizedType = NormalizeItemType(item.ItemType);
                        _items.Add(new WorkOrderItemDisplay
                        {
                            Type = normalizedType,
                            Description = item.Description,
                            Quantity = (int)item.Quantity,
                            UnitPrice = item.UnitPrice,
                            Total = item.Total,
                            Discount = item.Discount,
                            LaborHours = item.LaborHours,
                            LaborRate = item.LaborRate
                        });
                    }

                    // Needed because _items is a plain List that the grid does not watch.
                    ItemsGrid.Items.Refresh();
                    CalculateTotals();
                    return;
                }

                using (var context = new WorkshopDbContext())
                {
                    // Customer, vehicle, items and technician are eager-loaded in a single query,
                    // since the context is disposed when this block ends.
                    var workOrder = context.WorkOrders
                        .Include(w => w.Customer)
                        .Include(w => w.Vehicle)
                        .Include(w => w.WorkOrderItems)
                        .Include(w => w.AssignedTechnician)
                        .FirstOrDefault(w => w.WorkOrderId == _workOrderId.Value);

                    if (workOrder == null)
                        return;

                    HeaderTitle.Text = "Edit Work Order";
                    WorkOrderNumberText.Text = $"WO #: {workOrder.WorkOrderNumber}";

                    // In local mode the customer SelectionChanged handler queries vehicles
                    // synchronously. The vehicle list is therefore already filled when VehicleId
                    // is selected on the next line.
                    CustomerCombo.SelectedValue = workOrder.CustomerId;
                    VehicleCombo.SelectedValue = workOrder.VehicleId;
                    TechnicianCombo.SelectedValue = workOrder.AssignedTechnicianId;
                    CreatedDatePicker.SelectedDate = workOrder.CreatedDate;
                    ScheduledDatePicker.SelectedDate = workOrder.ScheduledDate;
                    StatusCombo.SelectedItem = workOrder.Status;
                    DescriptionBox.Text = workOrder.Description;
                    CustomerConcernsBox.Text = workOrder.CustomerConcerns;
                    TechnicianNotesBox.Text = workOrder.TechnicianNotes;
                    InternalNotesBox.Text = workOrder.Notes;
                    MileageInBox.Text = workOrder.MileageIn?.ToString();
                    MileageOutBox.Text = workOrder.MileageOut?.ToString();
                    IsEstimateCheck.IsChecked = workOrder.IsEstimate;
                    CustomerApprovedCheck.IsChecked = workOrder.CustomerApproved;
                    // Locally stored rates are already percentages, so no scaling is applied,
                    // unlike the cloud branch above.
                    taxRate = workOrder.TaxRate;
                    discountRate = workOrder.DiscountRate;
                    TaxRateBox.Text = taxRate.ToString("F2");
                    DiscountRateBox.Text = discountRate.ToString("F2");

                    _items.Clear();
                    foreach (var item in workOrder.WorkOrderItems)
                    {
                        _items.Add(new WorkOrderItemDisplay
                        {
                            Type = item.ItemType.ToString(),
                            Description = item.Description,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            Total = item.Total,
                            Discount = item.Discount,
                            LaborHours = item.LaborHours,
                            LaborRate = item.LaborRate
                        });
                    }

                    ItemsGrid.Items.Refresh();
                    CalculateTotals();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading work order: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads the vehicle list for the chosen customer. The cast assumes the combo's selected
        /// value is an int customer id. A null selection leaves the current vehicle list as it is.
        /// </summary>
        private async void CustomerCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomerCombo.SelectedValue != null)
            {
                int customerId = (int)CustomerCombo.SelectedValue;

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Cancelling the previous fetch means a slow response for an earlier customer
                    // cannot replace the list for the newer one. The old source is disposed before
                    // it is replaced.
                    _vehicleLoadCts?.Cancel();
                    _vehicleLoadCts?.Dispose();
                    _vehicleLoadCts = new CancellationTokenSource();
                    var ct = _vehicleLoadCts.Token;

                    try
                    {
                        // The list is cleared at once so the previous customer's vehicles cannot
                        // be picked while the fetch is pending.
                        VehicleCombo.ItemsSource = null;
                        var vehiclesDto = await _tenantApiClient.GetVehiclesAsync(customerId, null, ct);
                        var vehicles = vehiclesDto.Select(MapVehicleSummaryToEntity).ToList();

                        if (!ct.IsCancellationRequested)
                            VehicleCombo.ItemsSource = vehicles;
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error loading vehicles: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    using (var context = new WorkshopDbContext())
                    {
                        // The local query filters only by customer id. Unlike the customer and
                        // technician lookups, it has no active filter.
                        var vehicles = context.Vehicles
                            .Where(v => v.CustomerId == customerId)
                            .ToList();
                        VehicleCombo.ItemsSource = vehicles;
                    }
                }
            }
        }

        /// <summary>
        /// Prefills MileageIn with the selected vehicle's recorded mileage, or blanks the box when
        /// that mileage is zero or less. Both modes supply Vehicle entities, so the pattern match
        /// applies in each.
        /// </summary>
        private void VehicleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VehicleCombo.SelectedItem is Vehicle vehicle)
            {
                MileageInBox.Text = vehicle.Mileage > 0 ? vehicle.Mileage.ToString() : string.Empty;
            }
        }

        /// <summary>
        /// Keeps the badge text and colours in step with the selected status. The cast assumes the
        /// combo holds WorkOrderStatus values, as set in LoadInitialDataAsync.
        /// </summary>
        private void StatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StatusCombo.SelectedItem != null && StatusText != null)
            {
                var status = (WorkOrderStatus)StatusCombo.SelectedItem;
                StatusText.Text = GetStatusDisplay(status);
                UpdateStatusBadgeColor(status);
            }
        }

        /// <summary>
        /// Opens a modal editor, and the new line is appended only when the dialog returns true.
        /// </summary>
        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            var addItemWindow = new AddWorkOrderItemWindow();
            if (addItemWindow.ShowDialog() == true)
            {
                _items.Add(addItemWindow.ItemData);
                ItemsGrid.Items.Refresh();
                CalculateTotals();
            }
        }

        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            // Each row's delete button has that row's WorkOrderItemDisplay as its DataContext.
            // Remove deletes the first matching entry from _items.
            if (sender is Button button && button.DataContext is WorkOrderItemDisplay item)
            {
                _items.Remove(item);
                ItemsGrid.Items.Refresh();
                CalculateTotals();
            }
        }

        private void TaxRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The IsLoaded guard skips the constructor's default text. Text that does not parse
            // leaves taxRate unchanged and skips the recalculation.
            if (IsLoaded && decimal.TryParse(TaxRateBox.Text, out decimal newTaxRate))
            {
                taxRate = newTaxRate;
                CalculateTotals();
            }
        }

        private void DiscountRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsLoaded && decimal.TryParse(DiscountRateBox.Text, out decimal newDiscountRate))
            {
                discountRate = newDiscountRate;
                CalculateTotals();
            }
        }

        /// <summary>
        /// Sums the Total of items whose Type is exactly "Part" or "Labor"; other types are left
        /// out of the subtotal. Tax and discount are both taken from that same subtotal, so the
        /// discount does not lower the taxed amount. For example, parts 100 and labor 50 give a
        /// subtotal of 150; at 5% tax that is 7.50, a 10% discount is 15.00, and the total is
        /// 142.50. Any exception is swallowed, so the labels keep their previous values.
        /// </summary>
        private void CalculateTotals()
        {
            // Returns early if the total labels are not available yet.
            if (SubtotalText == null || TotalText == null)
                return;

            try
            {
                decimal partsTotal = _items.Where(i => i.Type == "Part").Sum(i => i.Total);
                decimal laborTotal = _items.Where(i => i.Type == "Labor").Sum(i => i.Total);
                decimal subtotal = partsTotal + laborTotal;

                // Parse tax and discount percentages from UI, defaulting to 0 if parsing fails
                if (!decimal.TryParse(TaxRateBox?.Text ?? "0", out decimal parsedTaxRate))
                    parsedTaxRate = 0m;
                // Rates are parsed with the current culture. Unlike the TextChanged handlers,
                // which keep the old value, unparseable text here resets the rate to 0.
                if (!decimal.TryParse(DiscountRateBox?.Text ?? "0", out decimal parsedDiscountRate))
                    parsedDiscountRate = 0m;

                // Writing the parsed values back keeps the fields equal to what is displayed, and
                // saving uses these fields.
                taxRate = parsedTaxRate;
                discountRate = parsedDiscountRate;

                // Calculate tax and discount amounts
                decimal taxAmount = subtotal * (taxRate / 100);
                decimal discountAmount = subtotal * (discountRate / 100);

                decimal totalAmount = subtotal + taxAmount - discountAmount;

                // Update display texts
                PartsTotalText.Text = partsTotal.ToString("C");
                LaborTotalText.Text = laborTotal.ToString("C");
                SubtotalText.Text = subtotal.ToString("C");
                TaxAmountText.Text = taxAmount.ToString("C");
                // The discount is shown as a negated currency string. The amount itself stays
                // positive and is subtracted in the total.
                DiscountAmountText.Text = $"-{discountAmount:C}";
                TotalText.Text = totalAmount.ToString("C");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Validates the form, then creates or updates the order through the API or the database.
        /// On success it shows a confirmation, sets DialogResult to true and closes. Any exception
        /// shows the message and stack trace, and the window stays open.
        /// </summary>
        private async void SaveAndClose_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateForm())
                return;

            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // The casts of the selected values rely on ValidateForm having rejected a null
                    // customer or vehicle. Rates are divided by 100 because the API works in
                    // fractions. Item lines are sent without their Total.
                    var upsert = new TenantApiClient.WorkOrderUpsertDto
                    {
                        CustomerId = (int)CustomerCombo.SelectedValue!,
                        VehicleId = (int)VehicleCombo.SelectedValue!,
                        WorkOrderNumber = string.Empty,
                        CreatedDate = CreatedDatePicker.SelectedDate ?? DateTime.Now,
                        ScheduledDate = ScheduledDatePicker.SelectedDate,
                        Status = ((WorkOrderStatus)StatusCombo.SelectedItem).ToString(),
                        Description = DescriptionBox.Text,
                        CustomerConcerns = CustomerConcernsBox.Text,
                        TechnicianNotes = TechnicianNotesBox.Text,
                        InternalNotes = InternalNotesBox.Text,
                        AssignedTechnicianId = TechnicianCombo.SelectedValue as int?,
                        MileageIn = int.TryParse(MileageInBox.Text, out int mileageIn) ? mileageIn : null,
                        MileageOut = int.TryParse(MileageOutBox.Text, out int mileageOut) ? mileageOut : null,
                        TaxRate = taxRate / 100,
                        DiscountRate = discountRate / 100,
                        IsEstimate = IsEstimateCheck.IsChecked ?? false,
                        CustomerApproved = CustomerApprovedCheck.IsChecked ?? false,
                        Items = _items.Select(item => new TenantApiClient.WorkOrderItemUpsertDto
                        {
                            ItemType = item.Type,
                            Description = item.Description,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            Discount = item.Discount,
                            LaborHours = item.LaborHours,
                            LaborRate = item.LaborRate
                        }).ToList()
                    };

                    // An existing id selects an update; otherwise a new order is created.
                    if (_workOrderId.HasValue)
                    {
                        await _tenantApiClient.UpdateWorkOrderAsync(_workOrderId.Value, upsert);
                    }
                    else
                    {
                        await _tenantApiClient.CreateWorkOrderAsync(upsert);
                    }
                }
                else
                {
                    using (var context = new WorkshopDbContext())
                    {
                        WorkOrder workOrder;

                        // When editing, all stored items are removed and then rebuilt from _items,
                        // so the grid's contents replace the stored set entirely.
                        if (_workOrderId.HasValue)
                        {
                            // Edit existing
                            workOrder = context.WorkOrders
                                .Include(w => w.WorkOrderItems)
                                .FirstOrDefault(w => w.WorkOrderId == _workOrderId.Value);

                            if (workOrder == null)
                            {
                                MessageBox.Show("Work order not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            // Remove existing items
                            context.WorkOrderItems.RemoveRange(workOrder.WorkOrderItems);
                        }
                        else
                        {
                            // Create new work order
                            workOrder = new WorkOrder
                            {
                                WorkOrderNumber = GenerateWorkOrderNumber(),
                                CreatedDate = CreatedDatePicker.SelectedDate ?? DateTime.Now
                            };
                            // Only a new order gets a generated number and a CreatedDate. Editing
                            // leaves both unchanged.
                            context.WorkOrders.Add(workOrder);
                        }

                        // Update work order properties
                        workOrder.CustomerId = (int)CustomerCombo.SelectedValue!;
                        workOrder.VehicleId = (int)VehicleCombo.SelectedValue!;
                        workOrder.AssignedTechnicianId = TechnicianCombo.SelectedValue as int?;
                        workOrder.ScheduledDate = ScheduledDatePicker.SelectedDate;
                        workOrder.Status = (WorkOrderStatus)StatusCombo.SelectedItem;
                        // CompletedDate is stamped only the first time an order is saved as
                        // Completed. Later saves keep the original stamp.
                        if (workOrder.Status == WorkOrderStatus.Completed && workOrder.CompletedDate == null)
                            workOrder.CompletedDate = DateTime.Now;
                        workOrder.Description = DescriptionBox.Text;
                        workOrder.CustomerConcerns = CustomerConcernsBox.Text;
                        workOrder.TechnicianNotes = TechnicianNotesBox.Text;
                        workOrder.Notes = InternalNotesBox.Text;

                        workOrder.MileageIn = int.TryParse(MileageInBox.Text, out int mileageIn) ? mileageIn : null;

                        workOrder.MileageOut = int.TryParse(MileageOutBox.Text, out int mileageOut) ? mileageOut : null;

                        // Calculate totals
                        decimal partsTotal = _items.Where(i => i.Type == "Part").Sum(i => i.Total);
                        decimal laborTotal = _items.Where(i => i.Type == "Labor").Sum(i => i.Total);
                        decimal subtotal = partsTotal + laborTotal;
                        decimal taxAmount = subtotal * (taxRate / 100);
                        decimal discountAmount = subtotal * (discountRate / 100);
                        decimal totalAmount = subtotal + taxAmount - discountAmount;

                        workOrder.PartsTotal = partsTotal;
                        workOrder.LaborTotal = laborTotal;
                        workOrder.SubTotal = subtotal;
                        workOrder.TaxRate = taxRate;
                        workOrder.TaxAmount = taxAmount;
                        workOrder.DiscountRate = discountRate;
                        workOrder.DiscountAmount = discountAmount;
                        workOrder.TotalAmount = totalAmount;

                        workOrder.IsEstimate = IsEstimateCheck.IsChecked ?? false;
                        workOrder.CustomerApproved = CustomerApprovedCheck.IsChecked ?? false;

                        foreach (var item in _items)
                        {
                            var workOrderItem = new WorkOrderItem
                            {
                                ItemType = Enum.Parse<ItemType>(item.Type),
                                Description = item.Description,
                                Quantity = item.Quantity,
                                UnitPrice = item.UnitPrice,
                                Total = item.Total,
                                LaborHours = item.LaborHours,
                                LaborRate = item.LaborRate,
                                Discount = item.Discount
                            };
                            workOrder.WorkOrderItems.Add(workOrderItem);
                        }

                        // One SaveChanges call commits the item removals, the order changes and
                        // the new items together.
                        context.SaveChanges();
                    }
                }

                MessageBox.Show("Work order saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving work order: {ex.Message}\n\n{ex.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks customer, vehicle and description in that order and reports only the first
        /// failure. Technician, dates and mileage are optional.
        /// </summary>
        private bool ValidateForm()
        {
            if (CustomerCombo.SelectedValue == null)
            {
                MessageBox.Show("Please select a customer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (VehicleCombo.SelectedValue == null)
            {
                MessageBox.Show("Please select a vehicle.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
            {
                MessageBox.Show("Please enter a description.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private string GenerateWorkOrderNumber()
        {
            // Builds the number from the current year and the digits of DateTime.Now.Ticks after
            // the first ten characters.
            return $"WO-{DateTime.Now:yyyy}-{DateTime.Now.Ticks.ToString().Substring(10)}";
        }

        /// <summary>
        /// Turns multi-word statuses into spaced labels. Any unlisted value falls back to its enum
        /// name.
        /// </summary>
        private string GetStatusDisplay(WorkOrderStatus status)
        {
            return status switch
            {
                WorkOrderStatus.Booked => "Booked",
                WorkOrderStatus.InProgress => "In Progress",
                WorkOrderStatus.AwaitingParts => "Awaiting Parts",
                WorkOrderStatus.AwaitingApproval => "Awaiting Approval",
                WorkOrderStatus.Ready => "Ready",
                WorkOrderStatus.Completed => "Completed",
                WorkOrderStatus.Cancelled => "Cancelled",
                _ => status.ToString()
            };
        }

        private void UpdateStatusBadgeColor(WorkOrderStatus status)
        {
            // Each status maps to a pair of background and text hex colours. Ready and Completed
            // share the same green, and unlisted values use gray.
            var (backgroundColor, textColor) = status switch
            {
                WorkOrderStatus.Booked => ("#DBEAFE", "#1E40AF"),           // Blue
                WorkOrderStatus.InProgress => ("#FEF3C7", "#CA8A04"),        // Yellow
                WorkOrderStatus.AwaitingParts => ("#FED7AA", "#EA580C"),     // Orange
                WorkOrderStatus.AwaitingApproval => ("#E0E7FF", "#4F46E5"),  // Indigo
                WorkOrderStatus.Ready => ("#D1FAE5", "#059669"),             // Green
                WorkOrderStatus.Completed => ("#D1FAE5", "#059669"),         // Green
                WorkOrderStatus.Cancelled => ("#FEE2E2", "#DC2626"),         // Red
                _ => ("#F1F5F9", "#64748B")                                   // Gray
            };

            // New brushes are created from the hex strings on every status change.
            StatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(backgroundColor));
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(textColor));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false tells the caller that nothing was saved.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The summary DTO carries only a full name, so first and last names are derived by
        /// SplitName while FullName is kept as well.
        /// </summary>
        private static Customer MapCustomerSummaryToEntity(CustomerSummaryDto dto)
        {
            var (firstName, lastName) = SplitName(dto.FullName);
            return new Customer
            {
                CustomerId = dto.CustomerId,
                FullName = dto.FullName,
                FirstName = firstName,
                LastName = lastName,
                Email = dto.Email,
                PhoneNumber = dto.Phone
            };
        }

        /// <summary>
        /// FullName is not set here; only the split parts are. An unparseable role falls back to
        /// Technician.
        /// </summary>
        private static Staff MapStaffSummaryToEntity(StaffSummaryDto dto)
        {
            var (firstName, lastName) = SplitName(dto.FullName);
            return new Staff
            {
                StaffId = dto.StaffId,
                FirstName = firstName,
                LastName = lastName,
                StaffNumber = dto.StaffNumber,
                Role = Enum.TryParse<StaffRole>(dto.Role, true, out var role) ? role : StaffRole.Technician,
                IsActive = dto.IsActive
            };
        }

        /// <summary>
        /// Copies the vehicle summary field by field into a Vehicle entity, so the vehicle combo
        /// and the mileage prefill handle it like a database row.
        /// </summary>
        private static Vehicle MapVehicleSummaryToEntity(VehicleSummaryDto dto)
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

        /// <summary>
        /// Splits at the first space into at most two parts and drops empty pieces. For example, "A
        /// B C" gives ("A", "B C"), a single word gives (word, ""), and blank input gives two empty
        /// strings.
        /// </summary>
        private static (string FirstName, string LastName) SplitName(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                return (string.Empty, string.Empty);

            var parts = fullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 1 ? (parts[0], string.Empty) : (parts[0], parts[1]);
        }

        /// <summary>
        /// Returns the canonical ItemType name for case-insensitive input, so "labor" becomes
        /// "Labor". Blank or unknown input becomes "Part".
        /// </summary>
        private static string NormalizeItemType(string itemType)
        {
            if (string.IsNullOrWhiteSpace(itemType))
                return ItemType.Part.ToString();

            return Enum.TryParse<ItemType>(itemType, true, out var parsed)
                ? parsed.ToString()
                : ItemType.Part.ToString();
        }
    }
}
