/*
 * Lists work orders in a grid and lets the user search, filter by status and date, and open,
 * cancel or delete them. Every path ends in LoadWorkOrders, which asks CloudModeHelper on each
 * call whether to query the tenant API or a local WorkshopDbContext. ApplyFilters rebuilds its
 * arguments from the search box, status combo and date picker, so the combo's item texts must
 * parse as WorkOrderStatus names. API summaries are mapped into WorkOrder objects so the grid and
 * row menus treat both sources alike. Cancel and delete reload through ApplyFilters, which keeps
 * the user's current filters.
 */
using System;
using System.Linq;
using WorkshopSuite.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class WorkOrderWindow : Window
    {
        /// <summary>
        /// Used only in cloud API mode, for searching, cancelling and deleting.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();
        /// <summary>
        /// Set only by the filtering constructor; it stays null when the window opens unfiltered.
        /// </summary>
        private WorkOrderStatus? _initialStatusFilter;
        /// <summary>
        /// Counts cloud searches, so an awaited reply can tell whether a newer search started after
        /// it was sent.
        /// </summary>
        private int _loadRequest;

        public WorkOrderWindow()
        {
            InitializeComponent();
            // Loads the whole list first; the combo is filled afterwards and starts on "All
            // Statuses", which matches that unfiltered load.
            LoadWorkOrders();
            LoadStatusFilter();
        }

        /// <summary>
        /// Constructor with filter argument: opens window, reads database, and updates grid automatically.
        /// </summary>
        public WorkOrderWindow(WorkOrderStatus initialStatusFilter)
        {
            InitializeComponent();
            _initialStatusFilter = initialStatusFilter;
            // The combo must be filled before ApplyInitialStatusFilter, because that method looks
            // up the status among its items and then does the first load itself.
            LoadStatusFilter();
            ApplyInitialStatusFilter();
        }

        private void LoadStatusFilter()
        {
            // Clearing first stops a repeated call from duplicating entries. Index 0 is the entry
            // ApplyFilters treats as no filter, and each later entry holds an enum name that
            // Enum.TryParse can read back.
            StatusFilterCombo.Items.Clear();
            StatusFilterCombo.Items.Add(new ComboBoxItem { Content = "All Statuses" });

            foreach (WorkOrderStatus status in Enum.GetValues(typeof(WorkOrderStatus)))
            {
                StatusFilterCombo.Items.Add(new ComboBoxItem { Content = status.ToString() });
            }

            StatusFilterCombo.SelectedIndex = 0;
        }

        private void ApplyInitialStatusFilter()
        {
            if (!_initialStatusFilter.HasValue)
            {
                return;
            }

            // Compares names ignoring case. A defined status always finds the entry built from the
            // same ToString, but an undefined numeric value does not, and then nothing is selected
            // or loaded.
            var item = StatusFilterCombo.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Content?.ToString(), _initialStatusFilter.Value.ToString(), StringComparison.OrdinalIgnoreCase));

            if (item != null)
            {
                StatusFilterCombo.SelectedItem = item;
                // Only the status is filtered; search text and date start empty.
                LoadWorkOrders(statusFilter: _initialStatusFilter.Value);
            }
        }


        /// <summary>
        /// Because this is async void, callers cannot await it. The try/catch therefore turns any
        /// API or database failure into a message box instead of letting it escape. An empty or
        /// whitespace search term means no text filter in both modes.
        /// </summary>
        private async void LoadWorkOrders(string searchTerm = "", WorkOrderStatus? statusFilter = null, DateTime? dateFilter = null)
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // The counter goes up before the await. If the user types "br" and then "bra",
                    // the calls get 1 and 2; when the "br" reply arrives, _loadRequest is already
                    // 2, so that reply is dropped.
                    var request = ++_loadRequest;
                    // The server receives the search text and status and returns at most 200 rows;
                    // the date is not sent and is applied locally below.
                    var results = await _tenantApiClient.SearchWorkOrdersAsync(
                        string.IsNullOrWhiteSpace(searchTerm) ? null : searchTerm,
                        statusFilter?.ToString(),
                        200);
                    if (request != _loadRequest)
                        return; // a newer search is under way: its results are the ones to show

                    var workOrders = results.Select(MapSummaryToWorkOrder).ToList();

                    if (dateFilter.HasValue)
                    {
                        // Only CreatedDate is compared, by its date part, so any time on the
                        // picked day matches; the database branch also accepts a matching
                        // ScheduledDate.
                        var filterDate = dateFilter.Value.Date;
                        workOrders = workOrders.Where(w => w.CreatedDate.Date == filterDate).ToList();
                    }

                    WorkOrderGrid.ItemsSource = workOrders;
                    // Stops the database branch from running as well.
                    return;
                }

                // Each load uses a new context that is disposed when the method ends. Include
                // loads Customer and Vehicle in the same query so the search and the grid can use
                // them.
                using var context = new WorkshopDbContext();
                var query = context.WorkOrders
                    .Include(w => w.Customer)
                    .Include(w => w.Vehicle)
                    .AsQueryable();

                // Search filter
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    // The conditions are joined by OR, so a term found in any one field keeps the
                    // row; only Description is checked for null first.
                    query = query.Where(w =>
                        w.WorkOrderNumber.Contains(searchTerm) ||
                        w.Customer.FirstName.Contains(searchTerm) ||
                        w.Customer.LastName.Contains(searchTerm) ||
                        w.Vehicle.Make.Contains(searchTerm) ||
                        w.Vehicle.Model.Contains(searchTerm) ||
                        w.Description != null && w.Description.Contains(searchTerm)
                    );
                }

                // Status filter
                if (statusFilter.HasValue)
                {
                    // Each Where narrows the previous query, so the status, search and date
                    // filters combine as AND.
                    query = query.Where(w => w.Status == statusFilter.Value);
                }

                // Date filter
                if (dateFilter.HasValue)
                {
                    var filterDate = dateFilter.Value.Date;
                    // A row matches if it is scheduled for the picked day or was created on it.
                    // Picking the 12th keeps an order created on the 3rd but scheduled for the
                    // 12th.
                    query = query.Where(w =>
                        w.ScheduledDate.HasValue && w.ScheduledDate.Value.Date == filterDate ||
                        w.CreatedDate.Date == filterDate
                    );
                }

                // Sorts newest first; ToList runs the query synchronously on the calling thread.
                var resultsList = query.OrderByDescending(w => w.CreatedDate).ToList();
                WorkOrderGrid.ItemsSource = resultsList;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading work orders: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Called when "New Work Order" button is clicked
        private void NewWorkOrder_Click(object sender, RoutedEventArgs e)
        {
            var detailWindow = new WorkOrderDetailWindow();
            // Only a true dialog result reloads the grid; cancelling or closing the dialog leaves
            // the grid as it is.
            if (detailWindow.ShowDialog() == true)
            {
                LoadWorkOrders(); // Refresh the grid
            }
        }


        private void WorkOrderGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The selected item is a WorkOrder in both modes, because API rows are mapped to
            // WorkOrder before binding.
            if (WorkOrderGrid.SelectedItem is WorkOrder selectedOrder)
            {
                var detailWindow = new WorkOrderDetailWindow(selectedOrder.WorkOrderId);
                if (detailWindow.ShowDialog() == true)
                {
                    LoadWorkOrders(); // Refresh the grid
                }
            }
        }

        private void WorkOrderGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void StatusFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private int? GetWorkOrderIdFromContext(object sender)
        {
            // Depends on the sender's DataContext being a WorkOrder, which
            // WorkOrderActionsButton_Click arranges for menu items; otherwise it returns null and
            // callers do nothing.
            if (sender is FrameworkElement fe && fe.DataContext is WorkOrder workOrder)
            {
                return workOrder.WorkOrderId;
            }

            return null;
        }

        private void WorkOrderActionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                // A ContextMenu sits outside the row's visual tree and does not inherit its
                // DataContext, so it is copied from the button; its menu items then see the row's
                // WorkOrder.
                button.ContextMenu.DataContext = button.DataContext;
                button.ContextMenu.PlacementTarget = button;
                // Opening the menu from code lets a normal click on the button show it.
                button.ContextMenu.IsOpen = true;
            }
        }

        private void OpenWorkOrderMenu_Click(object sender, RoutedEventArgs e)
        {
            var workOrderId = GetWorkOrderIdFromContext(sender);
            if (workOrderId.HasValue)
            {
                var detailWindow = new WorkOrderDetailWindow(workOrderId.Value);
                if (detailWindow.ShowDialog() == true)
                {
                    LoadWorkOrders();
                }
            }
        }

        /// <summary>
        /// The status is checked before the user is asked, so completed or already cancelled orders
        /// are refused without a confirmation prompt.
        /// </summary>
        private async void CancelWorkOrderMenu_Click(object sender, RoutedEventArgs e)
        {
            var workOrderId = GetWorkOrderIdFromContext(sender);
            if (!workOrderId.HasValue)
            {
                return;
            }

            try
            {
                WorkOrder? workOrder;

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // In cloud mode the checks use the row object from the last load, so they
                    // reflect the status at that time, not the server's current state.
                    workOrder = (sender as FrameworkElement)?.DataContext as WorkOrder;
                    if (workOrder == null)
                    {
                        MessageBox.Show(
                            "Work order not found.",
                            "Cancel Work Order",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // This context is disposed when the else block ends, so the entity is used
                    // only for the status checks below.
                    workOrder = context.WorkOrders.FirstOrDefault(w => w.WorkOrderId == workOrderId.Value);
                    if (workOrder == null)
                    {
                        MessageBox.Show(
                            "Work order not found.",
                            "Cancel Work Order",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                }

                if (workOrder.Status == WorkOrderStatus.Completed)
                {
                    MessageBox.Show(
                        "Completed work orders cannot be cancelled.",
                        "Cancel Work Order",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (workOrder.Status == WorkOrderStatus.Cancelled)
                {
                    MessageBox.Show(
                        "This work order is already cancelled.",
                        "Cancel Work Order",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var result = MessageBox.Show(
                    "Cancel this work order? It will remain in the list with status Cancelled.",
                    "Cancel Work Order",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // The server makes the change; no local object is updated, and the reload
                    // below shows the result.
                    await _tenantApiClient.CancelWorkOrderAsync(workOrderId.Value);
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // A second context loads the order again so the status change is tracked and
                    // saved. If the order was removed after the first lookup, the user is told and
                    // nothing is saved.
                    var fresh = context.WorkOrders.FirstOrDefault(w => w.WorkOrderId == workOrderId.Value);
                    if (fresh == null)
                    {
                        MessageBox.Show(
                            "Work order not found.",
                            "Cancel Work Order",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    fresh.Status = WorkOrderStatus.Cancelled;
                    context.SaveChanges();
                }

                // Reloads with the current search, status and date, so the cancelled row stays
                // visible unless the status filter excludes Cancelled.
                ApplyFilters();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error cancelling work order: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void DeleteWorkOrderMenu_Click(object sender, RoutedEventArgs e)
        {
            var workOrderId = GetWorkOrderIdFromContext(sender);
            if (!workOrderId.HasValue)
            {
                return;
            }

            try
            {
                // The confirmation comes before any lookup, so it appears even for an order that
                // turns out to be missing or invoiced.
                var confirmation = MessageBox.Show(
                    "Delete this work order permanently? Only work orders without invoices can be deleted.",
                    "Delete Work Order",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                if (CloudModeHelper.IsCloudApiMode())
                {
                    // There is no invoice check on this side; the API call decides, and any
                    // exception it raises is shown by the catch below.
                    await _tenantApiClient.DeleteWorkOrderAsync(workOrderId.Value);
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // Invoice is loaded with the order so the check below can refuse deletion when
                    // an invoice exists.
                    var workOrder = context.WorkOrders
                        .Include(w => w.Invoice)
                        .FirstOrDefault(w => w.WorkOrderId == workOrderId.Value);

                    if (workOrder == null)
                    {
                        MessageBox.Show(
                            "Work order not found.",
                            "Delete Work Order",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    if (workOrder.Invoice != null)
                    {
                        MessageBox.Show(
                            "This work order has an invoice and cannot be deleted. Cancel it instead.",
                            "Delete Not Allowed",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    context.WorkOrders.Remove(workOrder);
                    context.SaveChanges();
                }

                ApplyFilters();
                // In database mode the reload has already finished by this point, because
                // LoadWorkOrders has no await on that path. In cloud mode it is still waiting for
                // the API, so Refresh acts on the list that is still bound.
                WorkOrderGrid.Items.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error deleting work order: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ApplyFilters()
        {
            // Don't run filters before UI is ready
            if (StatusFilterCombo == null || WorkOrderGrid == null)
                return;

            // Null text counts as no search.
            var searchTerm = SearchBox?.Text ?? "";
            WorkOrderStatus? statusFilter = null;

            // Index 0 means no status filter. Other entries' text is parsed back to the enum, and
            // text that fails to parse also leaves status unfiltered.
            if (StatusFilterCombo.SelectedIndex > 0) // skip "All Statuses"
            {
                if (StatusFilterCombo.SelectedItem is ComboBoxItem item &&
                    Enum.TryParse<WorkOrderStatus>(item.Content.ToString(), out var parsed))
                {
                    statusFilter = parsed;
                }
            }

            // Null when no day is picked, which means no date filter.
            DateTime? dateFilter = DateFilterPicker?.SelectedDate;

            LoadWorkOrders(searchTerm, statusFilter, dateFilter);
        }

        /// <summary>
        /// Builds a WorkOrder from an API summary so cloud rows bind to the same columns and menus
        /// as database rows. Status is parsed ignoring case, and unrecognised text becomes Pending.
        /// Description is set to empty, and the vehicle text is split by the helpers below.
        /// </summary>
        private static WorkOrder MapSummaryToWorkOrder(WorkshopSuite.Models.WorkOrderSummaryDto summary)
        {
            return new WorkOrder
            {
                WorkOrderId = summary.WorkOrderId,
                WorkOrderNumber = summary.WorkOrderNumber,
                CreatedDate = summary.CreatedDate,
                CompletedDate = summary.CompletedDate,
                Status = Enum.TryParse<WorkOrderStatus>(summary.Status, true, out var parsedStatus)
                    ? parsedStatus
                    : WorkOrderStatus.Pending,
                Customer = new Customer { FullName = summary.CustomerName },
                Vehicle = new Vehicle
                {
                    Year = ExtractVehicleYear(summary.Vehicle),
                    Make = ExtractVehicleMake(summary.Vehicle),
                    Model = ExtractVehicleModel(summary.Vehicle)
                },
                Description = string.Empty,
                TotalAmount = summary.TotalAmount
            };
        }

        private static int ExtractVehicleYear(string? vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
            {
                return 0;
            }

            // Takes the text before the first space as the year. "2018 Toyota Corolla" gives 2018,
            // while "Toyota Corolla" gives 0 because its first word is not a number.
            var parts = vehicle.Split(' ', 2, StringSplitOptions.None);
            return parts.Length > 0 && int.TryParse(parts[0], out var year) ? year : 0;
        }

        private static string ExtractVehicleMake(string? vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
            {
                return string.Empty;
            }

            // Takes the second word, whether or not the first is a year, so "Toyota Corolla" gives
            // "Corolla". Empty entries are kept, so a double space after the year gives an empty
            // make.
            var parts = vehicle.Split(' ', 3, StringSplitOptions.None);
            return parts.Length > 1 ? parts[1] : string.Empty;
        }

        private static string ExtractVehicleModel(string? vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
            {
                return string.Empty;
            }

            var parts = vehicle.Split(' ', 3, StringSplitOptions.None);
            // The third part keeps the rest of the text with its spaces, so "2018 Toyota Corolla
            // LE" gives "Corolla LE"; two words or fewer give an empty model.
            return parts.Length > 2 ? parts[2] : string.Empty;
        }

        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Goes back by closing only this window.
            this.Close();
        }
    }
}
