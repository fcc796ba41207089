/*
 * Runs a window for listing, filtering, creating and acting on invoices, against either a remote
 * tenant API or a local Entity Framework database depending on CloudModeHelper.IsCloudApiMode(),
 * which each data method checks anew. Loading fills _allInvoices and the set of already-invoiced
 * work order ids, and filtering and statistics read from that list. The work order picker must be
 * loaded after the invoices, because in cloud mode it uses that id set to hide work orders that
 * already have an invoice. Picking a work order copies its items into _currentInvoiceItems, which
 * the editor grid shows, and every edit recomputes the totals. Row actions and context-menu
 * actions all lead to the same handlers, keyed by an invoice id carried in a Button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Models;
using NorveVo.Core.Data;
using WorkOrderStatus = NorveVo.Core.Models.WorkOrderStatus;
using WorkOrderItem = NorveVo.Core.Models.WorkOrderItem;

namespace WorkshopSuite.Views
{
    public partial class InvoiceManagement : Window
    {
        /// <summary>
        /// Every invoice from the last load, cancelled ones included; it stays null until the first
        /// load succeeds, which is why filtering and stats return early on null.
        /// </summary>
        private List<InvoiceListItem> _allInvoices;
        /// <summary>
        /// The editor's line items, bound to InvoiceItemsGrid; adding, removing or replacing them
        /// is followed by a totals recalculation, and saving writes these same objects.
        /// </summary>
        private ObservableCollection<NorveVo.Core.Models.InvoiceItem> _currentInvoiceItems;
        private Invoice _currentInvoice;
        /// <summary>
        /// Work order the invoice being edited is for; SaveInvoice_Click refuses to save while it
        /// is null, and it supplies the WorkOrderId and, locally, the CustomerId.
        /// </summary>
        private WorkOrder _selectedWorkOrder;
        /// <summary>
        /// One API client is shared by every cloud-mode call in this window.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();
        /// <summary>
        /// Work order ids that appear on any loaded invoice, cancelled ones included; rebuilt on
        /// each invoice load and used only to filter the cloud work order list.
        /// </summary>
        private HashSet<int> _invoicedWorkOrderIds = new();

        public InvoiceManagement()
        {
            // The totals and default fields below reach XAML-named controls, so they can only be
            // set once the component is initialized.
            InitializeComponent();

            // Initialize collections
            _currentInvoiceItems = new ObservableCollection<NorveVo.Core.Models.InvoiceItem>();
            // Binding the observable collection lets the grid show additions, removals and clears
            // without rebinding.
            InvoiceItemsGrid.ItemsSource = _currentInvoiceItems;

            // Initialize totals display
            if (TaxRateBox != null) TaxRateBox.Text = "5";
            if (DiscountRateBox != null) DiscountRateBox.Text = "0";
            if (SubTotalText != null) SubTotalText.Text = "$0.00";
            if (TaxAmountText != null) TaxAmountText.Text = "$0.00";
            if (DiscountAmountText != null) DiscountAmountText.Text = "$0.00";
            if (TotalAmountText != null) TotalAmountText.Text = "$0.00";

            // Started without awaiting, so the constructor finishes and the date and payment-term
            // defaults below are set while the loads run; errors are reported inside each load
            // method.
            InitializeAsync();

            // Set defaults
            InvoiceDatePicker.SelectedDate = DateTime.Now;
            DueDatePicker.SelectedDate = DateTime.Now.AddDays(30);
            PaymentTermsBox.Text = "Payment due within 30 days";
        }

        /// <summary>
        /// Invoices are awaited before work orders because the work order load reads
        /// _invoicedWorkOrderIds, which the invoice load fills.
        /// </summary>
        private async Task InitializeAsync()
        {
            await LoadInvoicesAsync();
            await LoadWorkOrdersAsync();
        }

        #region Data Loading

        /// <summary>
        /// Builds InvoiceListItem rows from the API DTOs or from a database projection, newest
        /// invoice date first in the local query, then refreshes the grid and the statistics from
        /// the new list.
        /// </summary>
        private async Task LoadInvoicesAsync()
        {
            try
            {
                List<InvoiceListItem> list;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var dtos = await _tenantApiClient.GetInvoicesAsync(200);
                    list = dtos.Select(i => new InvoiceListItem
                    {
                        InvoiceId = i.InvoiceId,
                        InvoiceNumber = i.InvoiceNumber,
                        InvoiceDate = i.InvoiceDate,
                        CustomerName = i.CustomerName,
                        WorkOrderId = i.WorkOrderId,
                        WorkOrderNumber = i.WorkOrderNumber,
                        TotalAmount = i.TotalAmount,
                        AmountPaid = i.AmountPaid,
                        Balance = i.Balance,
                        Status = i.Status,
                        IsOverdue = i.IsOverdue
                    }).ToList();
                }
                else
                {
                    // A new context per load keeps no tracked entities between operations; the
                    // projection reads the customer name and work order number through the
                    // navigation properties.
                    using var context = new WorkshopDbContext();
                    list = await context.Invoices
                        .Include(i => i.Customer)
                        .Include(i => i.WorkOrder)
                        .OrderByDescending(i => i.InvoiceDate)
                        .Select(i => new InvoiceListItem
                        {
                            InvoiceId = i.InvoiceId,
                            InvoiceNumber = i.InvoiceNumber,
                            InvoiceDate = i.InvoiceDate,
                            CustomerName = i.Customer.FullName,
                            WorkOrderId = i.WorkOrderId,
                            WorkOrderNumber = i.WorkOrder.WorkOrderNumber,
                            TotalAmount = i.TotalAmount,
                            AmountPaid = i.AmountPaid,
                            Balance = i.Balance,
                            Status = i.Status,
                            IsOverdue = i.IsOverdue
                        })
                        .ToListAsync();
                }
                // Replacing the list and the id set together keeps the work order filter
                // consistent with what the grid shows.
                _allInvoices = list;
                _invoicedWorkOrderIds = _allInvoices.Select(i => i.WorkOrderId).ToHashSet();
                // Filters run before stats so the grid and the summary figures both reflect the
                // list just loaded.
                ApplyInvoiceFilters();
                UpdateInvoiceStats();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading invoices: {ex.Message}", "Error",
                          MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a PDF of the invoice in the temp folder, hands it to EmailService, deletes the
        /// file and reports the outcome; it stops early when the invoice is missing, the customer
        /// has no email or no SMTP server is configured.
        /// </summary>
        private async void EmailInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int invoiceId)
            {
                try
                {
                    // In cloud mode this returns an entity mapped from the API DTO, so the
                    // customer email comes from the DTO's CustomerEmail.
                    var invoice = await LoadInvoiceEntityAsync(invoiceId);
                    if (invoice == null)
                        return;

                    if (string.IsNullOrEmpty(invoice.Customer.Email))
                    {
                        MessageBox.Show("This customer doesn't have an email address on file.",
                            "No Email", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Settings come from the local database first; the API fallback in
                    // LoadCompanySettingsAsync fills only the company name and logo.
                    var companySettings = await LoadCompanySettingsAsync();

                    if (companySettings == null || string.IsNullOrEmpty(companySettings.SmtpServer))
                    {
                        MessageBox.Show("Email settings not configured. Please set up email in Settings.",
                            "Email Not Configured", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The timestamp to the second keeps two exports of the same invoice from
                    // sharing a file name, e.g. Invoice_INV-00012_20240101_093005.pdf style
                    // naming.
                    var fileName = $"Invoice_{invoice.InvoiceNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    var tempPath = Path.Combine(Path.GetTempPath(), fileName);

                    InvoicePdfGenerator.GenerateInvoicePdf(invoice, companySettings, tempPath);

                    var emailSent = await EmailService.SendInvoiceEmail(invoice, companySettings, tempPath);
                    // The file is only needed as the attachment, so it is removed once sending
                    // returns, whatever the result.
                    File.Delete(tempPath);

                    if (emailSent)
                    {
                        MessageBox.Show($"Invoice emailed successfully to {invoice.Customer.Email}!",
                            "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Failed to send email. Please check email settings.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error sending email: {ex.Message}",
                                  "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Fills the work order picker with completed work orders that have no invoice; cloud items
        /// are lightweight WorkOrderLookup objects while local items are WorkOrder entities, and
        /// the selection handler tells them apart by type.
        /// </summary>
        private async Task LoadWorkOrdersAsync()
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var dtos = await _tenantApiClient.SearchWorkOrdersAsync(null, "Completed", int.MaxValue); // all of them, as locally: the invoiced ones are left out below
                    // Only the id and number are kept; the full detail is fetched when one is
                    // selected.
                    var lookup = dtos.Where(w => !_invoicedWorkOrderIds.Contains(w.WorkOrderId))
                        .Select(w => new WorkOrderLookup { WorkOrderId = w.WorkOrderId, WorkOrderNumber = w.WorkOrderNumber })
                        .ToList();
                    WorkOrderCombo.ItemsSource = lookup;
                    WorkOrderCombo.DisplayMemberPath = "WorkOrderNumber";
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // Locally the "no invoice" rule is checked in the query through the Invoice
                    // navigation, independent of the in-memory id set.
                    var workOrders = await context.WorkOrders
                        .Include(w => w.Customer)
                        .Include(w => w.Vehicle)
                        .Where(w => w.Status == WorkOrderStatus.Completed && w.Invoice == null)
                        .OrderByDescending(w => w.CreatedDate)
                        .ToListAsync();
                    WorkOrderCombo.ItemsSource = workOrders;
                    WorkOrderCombo.DisplayMemberPath = "WorkOrderNumber";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading work orders: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Filtering & Stats

        /// <summary>
        /// Rebuilds the grid's items from _allInvoices on each call: cancelled invoices are always
        /// hidden, then the search text and the status choice narrow the rest.
        /// </summary>
        private void ApplyInvoiceFilters()
        {
            if (_allInvoices == null) return;

            // Cancelled invoices are the archived ones, so they never show in the grid even though
            // they remain in _allInvoices.
            var filtered = _allInvoices.Where(i => i.Status != NorveVo.Core.Models.InvoiceStatus.Cancelled).AsEnumerable();

            // Search filter
            var searchText = InvoiceSearchBox.Text?.ToLower() ?? "";
            // Both the search text and each field are lower-cased, so matching is a
            // case-insensitive substring test; a null field simply does not match.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(i =>
                    (i.InvoiceNumber?.ToLower().Contains(searchText) ?? false) ||
                    (i.CustomerName?.ToLower().Contains(searchText) ?? false) ||
                    (i.WorkOrderNumber?.ToLower().Contains(searchText) ?? false));
            }

            // Status filter
            if (StatusFilterCombo.SelectedIndex > 0)
            {
                // The chosen item's text decides the filter, so the ComboBoxItem contents must
                // read exactly like InvoiceStatus member names, apart from the special "Overdue"
                // entry; index 0 applies no status filter.
                var selectedStatus = ((ComboBoxItem)StatusFilterCombo.SelectedItem).Content.ToString();
                if (selectedStatus == "Overdue")
                {
                    // Overdue is a flag rather than a status, so it is tested separately and can
                    // match invoices of any non-cancelled status.
                    filtered = filtered.Where(i => i.IsOverdue);
                }
                else
                {
                    // Compares the enum's name to the item text, e.g. InvoiceStatus.Paid matches
                    // only an item whose content is "Paid".
                    filtered = filtered.Where(i => i.Status.ToString() == selectedStatus);
                }
            }

            // ToList materializes the deferred query so the grid gets a fixed snapshot instead of
            // re-running the filters.
            InvoicesGrid.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// Summarizes non-cancelled invoices regardless of the grid's current search or status
        /// filter.
        /// </summary>
        private void UpdateInvoiceStats()
        {
            if (_allInvoices == null) return;

            var activeInvoices = _allInvoices.Where(i => i.Status != NorveVo.Core.Models.InvoiceStatus.Cancelled).ToList();

            var totalInvoices = activeInvoices.Count;
            // Paid invoices count at their full TotalAmount, while unpaid ones count only their
            // remaining Balance below; e.g. a paid 300 and a partly paid 500 with 200 received
            // give 300 paid and 300 outstanding.
            var totalPaid = activeInvoices.Where(i => i.Status == NorveVo.Core.Models.InvoiceStatus.Paid).Sum(i => i.TotalAmount);
            // The Cancelled test repeats the earlier exclusion, so only the Paid test changes
            // which invoices are summed here.
            var totalOutstanding = activeInvoices.Where(i => i.Status != NorveVo.Core.Models.InvoiceStatus.Paid && i.Status != NorveVo.Core.Models.InvoiceStatus.Cancelled).Sum(i => i.Balance);
            var overdueCount = activeInvoices.Count(i => i.IsOverdue);

            TotalInvoicesText.Text = totalInvoices.ToString();
            TotalPaidText.Text = totalPaid.ToString("C");
            OutstandingText.Text = totalOutstanding.ToString("C");
            OverdueCountText.Text = overdueCount.ToString();
            // Currency uses the current culture through the "C" format, as do the separate stat
            // fields above.
            StatsText.Text = $"{totalInvoices} invoices | {totalPaid:C} paid | {totalOutstanding:C} outstanding | {overdueCount} overdue";
        }

        private void InvoiceSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyInvoiceFilters();
        }

        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyInvoiceFilters();
        }

        private void RefreshInvoices_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded because LoadInvoicesAsync reports its own errors; the work
            // order picker is not reloaded here.
            _ = LoadInvoicesAsync();
        }

        #endregion

        #region Invoice Editor

        private void CreateInvoice_Click(object sender, RoutedEventArgs e)
        {
            _currentInvoice = null;
            _selectedWorkOrder = null; // the last invoice's work order is not this one's
            WorkOrderCombo.SelectedItem = null;
            // Clears the grid for the new invoice; the totals labels keep their last values until
            // items are added or a rate box changes.
            _currentInvoiceItems.Clear();

            InvoiceEditorTab.Visibility = Visibility.Visible;
            InvoiceEditorTab.IsSelected = true;

            CustomerInfoText.Text = "Select a work order to begin";
        }

        /// <summary>
        /// Fetches the full selected work order with customer, vehicle and items and replaces the
        /// editor items from it; clearing the selection, as CreateInvoice_Click does, matches
        /// neither branch and changes nothing.
        /// </summary>
        private async void WorkOrderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Cloud picker items carry only id and number, so the detail is fetched and
                    // mapped to a WorkOrder entity for the shared item-loading code.
                    if (WorkOrderCombo.SelectedItem is WorkOrderLookup lookup)
                    {
                        var detail = await _tenantApiClient.GetWorkOrderAsync(lookup.WorkOrderId);
                        _selectedWorkOrder = MapWorkOrderDetailToEntity(detail);
                        LoadInvoiceItemsFromWorkOrder(_selectedWorkOrder);
                    }
                }
                else
                {
                    // The picker's entity was loaded without its items, so it is queried again
                    // with items, customer and vehicle included.
                    if (WorkOrderCombo.SelectedItem is WorkOrder workOrder)
                    {
                        _selectedWorkOrder = workOrder;
                        using var context = new WorkshopDbContext();
                        _selectedWorkOrder = await context.WorkOrders
                            .Include(w => w.Customer)
                            .Include(w => w.Vehicle)
                            .Include(w => w.WorkOrderItems)
                            .FirstOrDefaultAsync(w => w.WorkOrderId == workOrder.WorkOrderId);
                        // The requery can return null if the row no longer exists, in which case
                        // the editor is left as it was.
                        if (_selectedWorkOrder != null)
                            LoadInvoiceItemsFromWorkOrder(_selectedWorkOrder);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading work order: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each Add button opens the same dialog with a different item type and only adds the item
        /// when the dialog returns true.
        /// </summary>
        private void AddPart_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddInvoiceItemDialog(InvoiceItemType.Part);
            if (dialog.ShowDialog() == true)
            {
                _currentInvoiceItems.Add(dialog.InvoiceItem);
                CalculateTotalsInternal();
            }
        }

        private void AddLabor_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddInvoiceItemDialog(InvoiceItemType.Labor);
            if (dialog.ShowDialog() == true)
            {
                _currentInvoiceItems.Add(dialog.InvoiceItem);
                CalculateTotalsInternal();
            }
        }

        private void AddFee_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddInvoiceItemDialog(InvoiceItemType.Fee);
            if (dialog.ShowDialog() == true)
            {
                _currentInvoiceItems.Add(dialog.InvoiceItem);
                CalculateTotalsInternal();
            }
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            // The delete button sits inside a grid row, so the row's item is its DataContext;
            // Remove takes out that exact object.
            if (sender is Button button && button.DataContext is NorveVo.Core.Models.InvoiceItem item)
            {
                _currentInvoiceItems.Remove(item);
                CalculateTotalsInternal();
            }
        }

        private void CalculateTotals(object sender, TextChangedEventArgs e)
        {
            CalculateTotalsInternal();
        }

        private void CalculateTotals_LostFocus(object sender, RoutedEventArgs e)
        {
            CalculateTotalsInternal();
        }

        /// <summary>
        /// Recomputes subtotal, tax, discount and total from the editor items and rate boxes, and
        /// only displays them; saving computes its own figures again.
        /// </summary>
        private void CalculateTotalsInternal()
        {
            try
            {
                if (_currentInvoiceItems == null) return;

                // Sum of each item's LineTotal, with an empty list giving 0.
                var subtotal = _currentInvoiceItems.Any() ? _currentInvoiceItems.Sum(i => i.LineTotal) : 0;

                // Parse tax rate safely
                decimal taxRatePercent = 0;
                // A blank or non-numeric rate leaves the percentage at 0, since TryParse sets the
                // out value to zero on failure, so typing never throws here.
                if (TaxRateBox?.Text != null)
                    decimal.TryParse(TaxRateBox.Text, out taxRatePercent);

                // Parse discount rate safely
                decimal discountRatePercent = 0;
                if (DiscountRateBox?.Text != null)
                    decimal.TryParse(DiscountRateBox.Text, out discountRatePercent);

                // Rates are typed as percentages; tax and discount are both taken from the
                // subtotal, not from each other.
                var taxAmount = subtotal * (taxRatePercent / 100);
                var discountAmount = subtotal * (discountRatePercent / 100);
                // E.g. a subtotal of 200 with tax 5 and discount 10 gives tax 10, discount 20 and
                // total 190.
                var total = subtotal + taxAmount - discountAmount;

                // Update display
                if (SubTotalText != null) SubTotalText.Text = subtotal.ToString("C");
                if (TaxAmountText != null) TaxAmountText.Text = taxAmount.ToString("C");
                if (DiscountAmountText != null) DiscountAmountText.Text = discountAmount.ToString("C");
                if (TotalAmountText != null) TotalAmountText.Text = total.ToString("C");
            }
            catch (Exception)
            {
                // Silently ignore calculation errors during typing
            }
        }

        /// <summary>
        /// Validates the work order, items and invoice date, builds a Draft invoice either through
        /// the API or directly in the database, then reloads both lists and hides the editor.
        /// </summary>
        private async void SaveInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedWorkOrder == null)
            {
                MessageBox.Show("Please select a work order.", "Validation Error",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentInvoiceItems.Count == 0)
            {
                MessageBox.Show("Please add at least one item to the invoice.", "Validation Error",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (InvoiceDatePicker.SelectedDate == null)
            {
                MessageBox.Show("Please select an invoice date.", "Validation Error",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Holds the number shown in the success message; both branches replace it with the
                // real invoice number.
                string invoiceNumber = "created";
                // Unlike the display calculation, Parse throws on empty or non-numeric rates,
                // which lands in the catch below and stops the save; rates are stored as
                // fractions, e.g. "5" becomes 0.05.
                var taxRate = decimal.Parse(TaxRateBox.Text) / 100;
                var discountRate = decimal.Parse(DiscountRateBox.Text) / 100;
                // Totals are recomputed from the items rather than read from the labels, with the
                // same formula as CalculateTotalsInternal.
                var subtotal = _currentInvoiceItems.Sum(i => i.LineTotal);
                var taxAmount = subtotal * taxRate;
                var discountAmount = subtotal * discountRate;
                var total = subtotal + taxAmount - discountAmount;

                // The cloud request sends rates and items but no totals, and an empty invoice
                // number, so the number shown afterwards is the one returned in the created
                // invoice.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var dto = new InvoiceUpsertDto
                    {
                        WorkOrderId = _selectedWorkOrder.WorkOrderId,
                        InvoiceNumber = string.Empty,
                        InvoiceDate = InvoiceDatePicker.SelectedDate.Value,
                        DueDate = DueDatePicker.SelectedDate,
                        Status = InvoiceStatus.Draft.ToString(),
                        TaxRate = taxRate,
                        DiscountRate = discountRate,
                        Notes = InvoiceNotesBox.Text?.Trim(),
                        PaymentTerms = PaymentTermsBox.Text?.Trim(),
                        Items = _currentInvoiceItems.Select(item => new InvoiceItemUpsertDto
                        {
                            ItemType = item.ItemType.ToString(),
                            Description = item.Description,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            Discount = item.Discount
                        }).ToList()
                    };
                    var created = await _tenantApiClient.CreateInvoiceAsync(dto);
                    invoiceNumber = created.InvoiceNumber;
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // The number is generated from the latest saved invoice before the new one is
                    // added.
                    invoiceNumber = await GenerateInvoiceNumber(context);
                    var invoice = new NorveVo.Core.Models.Invoice
                    {
                        InvoiceNumber = invoiceNumber,
                        WorkOrderId = _selectedWorkOrder.WorkOrderId,
                        CustomerId = _selectedWorkOrder.CustomerId,
                        InvoiceDate = InvoiceDatePicker.SelectedDate.Value,
                        DueDate = DueDatePicker.SelectedDate,
                        Status = NorveVo.Core.Models.InvoiceStatus.Draft,
                        SubTotal = subtotal,
                        TaxRate = taxRate,
                        TaxAmount = taxAmount,
                        DiscountRate = discountRate,
                        DiscountAmount = discountAmount,
                        TotalAmount = total,
                        AmountPaid = 0,
                        PaymentTerms = PaymentTermsBox.Text?.Trim(),
                        Notes = InvoiceNotesBox.Text?.Trim()
                    };
                    // The invoice is saved first so the database assigns its InvoiceId, which each
                    // item then needs before the second save.
                    context.Invoices.Add(invoice);
                    await context.SaveChangesAsync();
                    // The editor's own item objects are added to the context, so they become
                    // tracked entities of this context.
                    foreach (var item in _currentInvoiceItems)
                    {
                        item.InvoiceId = invoice.InvoiceId;
                        context.InvoiceItems.Add(item);
                    }
                    await context.SaveChangesAsync();
                }

                MessageBox.Show($"Invoice {invoiceNumber} created successfully!", "Success",
                               MessageBoxButton.OK, MessageBoxImage.Information);

                // Invoices are reloaded before work orders so the newly invoiced work order is in
                // the id set and drops out of the cloud picker.
                await LoadInvoicesAsync();
                await LoadWorkOrdersAsync();

                InvoiceEditorTab.Visibility = Visibility.Collapsed;
                InvoiceEditorTab.IsSelected = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating invoice: {ex.Message}", "Error",
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Derives the next "INV-" number from the invoice with the highest InvoiceId; any other
        /// format, an unparsable suffix or no invoices at all starts again at 1.
        /// </summary>
        private async Task<string> GenerateInvoiceNumber(WorkshopDbContext context)
        {
            var lastInvoice = await context.Invoices
                .OrderByDescending(i => i.InvoiceId)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            // E.g. "INV-00041" passes the prefix test, "00041" parses to 41, and the next number
            // is 42.
            if (lastInvoice != null && lastInvoice.InvoiceNumber.StartsWith("INV-"))
            {
                if (int.TryParse(lastInvoice.InvoiceNumber.Substring(4), out int lastNum))
                    nextNumber = lastNum + 1;
            }

            // D5 pads to at least five digits, so 42 becomes "INV-00042" and 123456 becomes
            // "INV-123456".
            return $"INV-{nextNumber:D5}";
        }

        /// <summary>
        /// Hiding the editor tab does not clear its items or selection; CreateInvoice_Click resets
        /// those the next time.
        /// </summary>
        private void CancelInvoice_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you want to cancel? All unsaved changes will be lost.",
                                        "Confirm Cancel", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                InvoiceEditorTab.Visibility = Visibility.Collapsed;
                InvoiceEditorTab.IsSelected = false;
            }
        }

        #endregion

        #region Quick Actions

        /// <summary>
        /// Opens the read-only view dialog for the invoice id in the button's Tag; also reached
        /// from the context menu and grid double-click with a temporary Button.
        /// </summary>
        private async void ViewInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int invoiceId)
            {
                try
                {
                    var invoice = await LoadInvoiceEntityAsync(invoiceId);
                    if (invoice != null)
                    {
                        var dialog = new InvoiceViewDialog(invoice);
                        dialog.ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading invoice: {ex.Message}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// After a confirmed payment the list is reloaded so status, amount paid and balance come
        /// back from the data source.
        /// </summary>
        private async void RecordPayment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int invoiceId)
            {
                try
                {
                    var invoice = await LoadInvoiceEntityAsync(invoiceId);
                    if (invoice == null)
                        return;

                    var dialog = new RecordPaymentDialog(invoice);
                    if (dialog.ShowDialog() == true)
                    {
                        await LoadInvoicesAsync();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error: {ex.Message}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes the invoice PDF to the user's Desktop and offers to open it.
        /// </summary>
        private async void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int invoiceId)
            {
                try
                {
                    var invoice = await LoadInvoiceEntityAsync(invoiceId);
                    if (invoice == null)
                    {
                        MessageBox.Show("Invoice not found!", "Error",
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Unlike emailing, printing goes ahead even when no company settings were
                    // found, passing null to the PDF generator.
                    var companySettings = await LoadCompanySettingsAsync();

                    var fileName = $"Invoice_{invoice.InvoiceNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    var filePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        fileName);

                    InvoicePdfGenerator.GenerateInvoicePdf(invoice, companySettings, filePath);

                    var result = MessageBox.Show(
                        $"Invoice PDF generated successfully!\n\nSaved to:\n{filePath}\n\nWould you like to open it now?",
                        "Success",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        // UseShellExecute lets the operating system open the PDF with its
                        // registered viewer instead of running it as a program.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = filePath,
                            UseShellExecute = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating PDF: {ex.Message}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Archiving marks the invoice Cancelled rather than deleting it, after which the filters
        /// hide it from the grid and the stats skip it.
        /// </summary>
        private async void ArchiveInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int invoiceId)
            {
                var confirmResult = MessageBox.Show(
                    "Archive this invoice? It will be marked as Cancelled but kept for history.",
                    "Archive Invoice",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirmResult != MessageBoxResult.Yes)
                    return;

                try
                {
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        await _tenantApiClient.ArchiveInvoiceAsync(invoiceId);
                    }
                    else
                    {
                        using var context = new WorkshopDbContext();
                        var invoice = await context.Invoices.FindAsync(invoiceId);
                        if (invoice == null)
                        {
                            MessageBox.Show("Invoice not found.", "Archive Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // An invoice that is already Cancelled is reported and left untouched, so
                        // nothing is saved a second time.
                        if (invoice.Status == InvoiceStatus.Cancelled)
                        {
                            MessageBox.Show("This invoice is already archived (Cancelled).", "Archive Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        invoice.Status = InvoiceStatus.Cancelled;
                        await context.SaveChangesAsync();
                    }
                    // Reloading rebuilds the id set too; cancelled invoices stay in it, so their
                    // work orders stay out of the cloud picker.
                    await LoadInvoicesAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error archiving invoice: {ex.Message}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Locally a delete is allowed only for a Draft invoice with no payments; its items are
        /// removed together with it. In cloud mode the request is sent with no local checks.
        /// </summary>
        private async void DeleteInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int invoiceId)
            {
                var confirmResult = MessageBox.Show(
                    "Delete this invoice permanently? Only draft invoices can be deleted. For issued invoices, use Archive instead.",
                    "Delete Invoice",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirmResult != MessageBoxResult.Yes)
                    return;

                try
                {
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        await _tenantApiClient.DeleteInvoiceAsync(invoiceId);
                    }
                    else
                    {
                        using var context = new WorkshopDbContext();
                        var invoice = await context.Invoices
                            .Include(i => i.InvoiceItems)
                            .Include(i => i.Payments)
                            .FirstOrDefaultAsync(i => i.InvoiceId == invoiceId);
                        if (invoice == null)
                        {
                            MessageBox.Show("Invoice not found.", "Delete Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // Any status other than Draft is refused here and pointed to Archive
                        // instead.
                        if (invoice.Status != InvoiceStatus.Draft)
                        {
                            MessageBox.Show("Only draft invoices can be deleted. Please archive issued invoices instead.", "Delete Not Allowed", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // Payments were included in the query, so this check sees every recorded
                        // payment.
                        if (invoice.Payments.Any())
                        {
                            MessageBox.Show("This invoice has payments recorded and cannot be deleted. Please archive instead.", "Delete Not Allowed", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // Items are removed explicitly before the invoice, in the same
                        // SaveChanges, because they were loaded and reference the invoice being
                        // deleted.
                        context.InvoiceItems.RemoveRange(invoice.InvoiceItems);
                        context.Invoices.Remove(invoice);
                        await context.SaveChangesAsync();
                    }
                    await LoadInvoicesAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting invoice: {ex.Message}", "Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region Context Menu & Actions

        /// <summary>
        /// Context menu items inherit the row's InvoiceListItem as DataContext once
        /// ActionsButton_Click has copied it onto the menu; anything else gives null.
        /// </summary>
        private int? GetInvoiceIdFromDataContext(object sender)
        {
            if (sender is FrameworkElement element && element.DataContext is InvoiceListItem item)
            {
                return item.InvoiceId;
            }
            return null;
        }

        /// <summary>
        /// Each menu handler wraps the id in a throwaway Button so the row-button handlers, which
        /// read the id from sender.Tag, can be reused unchanged.
        /// </summary>
        private void ViewInvoiceMenu_Click(object sender, RoutedEventArgs e)
        {
            var invoiceId = GetInvoiceIdFromDataContext(sender);
            if (invoiceId.HasValue)
            {
                // Boxing an int? that has a value stores a plain int, so the handler's "Tag is
                // int" test still matches.
                var button = new Button { Tag = invoiceId };
                ViewInvoice_Click(button, e);
            }
        }

        private void RecordPaymentMenu_Click(object sender, RoutedEventArgs e)
        {
            var invoiceId = GetInvoiceIdFromDataContext(sender);
            if (invoiceId.HasValue)
            {
                var button = new Button { Tag = invoiceId };
                RecordPayment_Click(button, e);
            }
        }

        private void PrintInvoiceMenu_Click(object sender, RoutedEventArgs e)
        {
            var invoiceId = GetInvoiceIdFromDataContext(sender);
            if (invoiceId.HasValue)
            {
                var button = new Button { Tag = invoiceId };
                PrintInvoice_Click(button, e);
            }
        }

        private void EmailInvoiceMenu_Click(object sender, RoutedEventArgs e)
        {
            var invoiceId = GetInvoiceIdFromDataContext(sender);
            if (invoiceId.HasValue)
            {
                var button = new Button { Tag = invoiceId };
                EmailInvoice_Click(button, e);
            }
        }

        private void ArchiveInvoiceMenu_Click(object sender, RoutedEventArgs e)
        {
            var invoiceId = GetInvoiceIdFromDataContext(sender);
            if (invoiceId.HasValue)
            {
                var button = new Button { Tag = invoiceId };
                ArchiveInvoice_Click(button, e);
            }
        }

        private void DeleteInvoiceMenu_Click(object sender, RoutedEventArgs e)
        {
            var invoiceId = GetInvoiceIdFromDataContext(sender);
            if (invoiceId.HasValue)
            {
                var button = new Button { Tag = invoiceId };
                DeleteInvoice_Click(button, e);
            }
        }

        /// <summary>
        /// Opens the row's context menu on a left click of the actions button.
        /// </summary>
        private void ActionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                // A ContextMenu is not part of the button's visual tree and does not inherit its
                // DataContext, so it is copied over for the menu items to find the row.
                button.ContextMenu.DataContext = button.DataContext;
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void InvoicesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (InvoicesGrid.SelectedItem is InvoiceListItem item)
            {
                var button = new Button { Tag = item.InvoiceId };
                // ViewInvoice_Click never reads its event argument, so passing null is enough
                // here.
                ViewInvoice_Click(button, null);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Shows the customer, vehicle and work order header and replaces all editor items with
        /// copies of the work order's items, so items added by hand before the selection are lost.
        /// </summary>
        private void LoadInvoiceItemsFromWorkOrder(WorkOrder workOrder)
        {
            CustomerInfoText.Text = $"Customer: {workOrder.Customer.FullName}\n" +
                                   $"Vehicle: {workOrder.Vehicle.Year} {workOrder.Vehicle.Make} {workOrder.Vehicle.Model}\n" +
                                   $"Work Order: {workOrder.WorkOrderNumber}";

            _currentInvoiceItems.Clear();

            foreach (var woItem in workOrder.WorkOrderItems)
            {
                // Work order Part and Labor map to the same invoice types; every other work order
                // item type becomes a Fee.
                var invoiceItem = new NorveVo.Core.Models.InvoiceItem
                {
                    ItemType = woItem.ItemType == NorveVo.Core.Models.ItemType.Part ? InvoiceItemType.Part :
                              woItem.ItemType == NorveVo.Core.Models.ItemType.Labor ? InvoiceItemType.Labor :
                              InvoiceItemType.Fee,
                    Description = woItem.Description,
                    Quantity = woItem.Quantity,
                    UnitPrice = woItem.UnitPrice,
                    Discount = woItem.Discount
                };
                _currentInvoiceItems.Add(invoiceItem);
            }

            // Totals are refreshed once after the whole set of items is copied.
            CalculateTotalsInternal();
        }

        /// <summary>
        /// Returns the full invoice with customer, work order and vehicle, items and payments for
        /// the view, print, email and payment paths; locally it returns null when the id is not
        /// found.
        /// </summary>
        private async Task<Invoice> LoadInvoiceEntityAsync(int invoiceId)
        {
            // In cloud mode the entity is built from the API detail DTO and is not tracked by any
            // context.
            if (CloudModeHelper.IsCloudApiMode())
            {
                var dto = await _tenantApiClient.GetInvoiceAsync(invoiceId);
                return MapInvoiceDetailToEntity(dto);
            }
            using var context = new WorkshopDbContext();
            return await context.Invoices
                .Include(i => i.Customer)
                .Include(i => i.WorkOrder)
                .ThenInclude(w => w.Vehicle)
                .Include(i => i.InvoiceItems)
                .Include(i => i.Payments)
                .FirstOrDefaultAsync(i => i.InvoiceId == invoiceId);
        }

        /// <summary>
        /// Turns the API work order detail into a WorkOrder with customer, vehicle and items, so
        /// the editor can treat cloud and local work orders alike.
        /// </summary>
        private static WorkOrder MapWorkOrderDetailToEntity(WorkOrderDetailDto detail)
        {
            // An unrecognized status string falls back to Pending; the vehicle's make, model and
            // year are split out of a single text field by the helpers below.
            var wo = new WorkOrder
            {
                WorkOrderId = detail.WorkOrderId,
                WorkOrderNumber = detail.WorkOrderNumber,
                CreatedDate = detail.CreatedDate,
                Status = Enum.TryParse<WorkOrderStatus>(detail.Status, true, out var s) ? s : WorkOrderStatus.Pending,
                CustomerId = detail.CustomerId,
                VehicleId = detail.VehicleId,
                Customer = new Customer { CustomerId = detail.CustomerId, FullName = detail.CustomerName, Email = detail.CustomerEmail, PhoneNumber = detail.CustomerPhone },
                Vehicle = new Vehicle
                {
                    VehicleId = detail.VehicleId,
                    Make = ExtractVehicleMake(detail.Vehicle),
                    Model = ExtractVehicleModel(detail.Vehicle),
                    Year = ExtractVehicleYear(detail.Vehicle),
                    VIN = detail.VehicleVin,
                    LicensePlate = detail.VehiclePlate
                }
            };
            // The (int) cast on Quantity drops any fraction, e.g. 2.75 becomes 2, before the items
            // are copied into invoice items.
            foreach (var item in detail.Items)
            {
                wo.WorkOrderItems.Add(new WorkOrderItem
                {
                    WorkOrderItemId = item.WorkOrderItemId,
                    ItemType = ParseWorkOrderItemType(item.ItemType),
                    Description = item.Description,
                    Quantity = (int)item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Discount = item.Discount,
                    Total = item.Total,
                    LaborHours = item.LaborHours,
                    LaborRate = item.LaborRate
                });
            }
            return wo;
        }

        /// <summary>
        /// Blank or unknown item type names both map to Part; matching ignores case, so "labor" and
        /// "Labor" give the same result.
        /// </summary>
        private static ItemType ParseWorkOrderItemType(string? itemType)
        {
            if (string.IsNullOrWhiteSpace(itemType))
                return ItemType.Part;
            return Enum.TryParse<ItemType>(itemType, true, out var t) ? t : ItemType.Part;
        }

        /// <summary>
        /// Builds an Invoice entity for display and PDF output from the API detail; the customer
        /// has no id and the vehicle's VIN and plate are left empty.
        /// </summary>
        private static Invoice MapInvoiceDetailToEntity(InvoiceDetailDto detail)
        {
            var invoice = new Invoice
            {
                InvoiceId = detail.InvoiceId,
                InvoiceNumber = detail.InvoiceNumber,
                InvoiceDate = detail.InvoiceDate,
                DueDate = detail.DueDate,
                Status = detail.Status,
                SubTotal = detail.SubTotal,
                TaxRate = detail.TaxRate,
                TaxAmount = detail.TaxAmount,
                DiscountRate = detail.DiscountRate,
                DiscountAmount = detail.DiscountAmount,
                TotalAmount = detail.TotalAmount,
                AmountPaid = detail.AmountPaid
            };
            invoice.Customer = new Customer { FullName = detail.CustomerName, Email = detail.CustomerEmail, PhoneNumber = detail.CustomerPhone };
            invoice.WorkOrder = new WorkOrder
            {
                WorkOrderId = detail.WorkOrderId,
                WorkOrderNumber = detail.WorkOrderNumber,
                Vehicle = new Vehicle
                {
                    Make = ExtractVehicleMake(detail.Vehicle),
                    Model = ExtractVehicleModel(detail.Vehicle),
                    Year = ExtractVehicleYear(detail.Vehicle),
                    VIN = string.Empty,
                    LicensePlate = string.Empty
                }
            };
            foreach (var item in detail.Items)
            {
                invoice.InvoiceItems.Add(new NorveVo.Core.Models.InvoiceItem
                {
                    InvoiceItemId = item.InvoiceItemId,
                    ItemType = item.ItemType,
                    Description = item.Description,
                    Quantity = (int)item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Discount = item.Discount
                });
            }
            // An unrecognized payment method string falls back to CreditCard.
            foreach (var pay in detail.Payments)
            {
                invoice.Payments.Add(new Payment
                {
                    PaymentId = pay.PaymentId,
                    Amount = pay.Amount,
                    Method = Enum.TryParse<PaymentMethod>(pay.Method, true, out var m) ? m : PaymentMethod.CreditCard,
                    PaymentDate = pay.PaymentDate,
                    ReferenceNumber = pay.ReferenceNumber
                });
            }
            return invoice;
        }

        /// <summary>
        /// The local database is checked first in both modes, and only when it has no settings row
        /// does cloud mode ask the API.
        /// </summary>
        private async Task<CompanySettings?> LoadCompanySettingsAsync()
        {
            using var context = new WorkshopDbContext();
            // FirstOrDefaultAsync takes whichever row the database returns first, so a single
            // settings row is expected.
            var settings = await context.CompanySettings.FirstOrDefaultAsync();
            if (settings != null)
                return settings;
            // The API result carries only the company name and logo, so settings from this path
            // have no SMTP server and the email handler stops at its configuration check.
            if (CloudModeHelper.IsCloudApiMode())
            {
                var dto = await _tenantApiClient.GetCompanySettingsAsync();
                return new CompanySettings
                {
                    CompanyName = dto.CompanyName,
                    LogoBase64 = dto.LogoBase64
                };
            }
            // Local mode with no stored settings yields null, which callers must handle.
            return null;
        }

        /// <summary>
        /// The year is the first space-separated token, e.g. "2018 Honda Civic" gives 2018; a
        /// non-numeric first token or a blank string gives 0.
        /// </summary>
        private static int ExtractVehicleYear(string vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
                return 0;
            // Splitting into at most two parts keeps the rest of the string together, since only
            // the first token is needed.
            var parts = vehicle.Split(' ', 2);
            return parts.Length > 0 && int.TryParse(parts[0], out var y) ? y : 0;
        }

        /// <summary>
        /// The make is the second token, e.g. "Honda" from "2018 Honda Civic"; with fewer than two
        /// tokens the result is empty.
        /// </summary>
        private static string ExtractVehicleMake(string vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
                return string.Empty;
            // A limit of three parts means the third part holds everything after the make.
            var parts = vehicle.Split(' ', 3);
            return parts.Length > 1 ? parts[1] : string.Empty;
        }

        /// <summary>
        /// The model is everything after the make, so "2018 Honda Civic Sport" gives "Civic Sport";
        /// fewer than three tokens give an empty string.
        /// </summary>
        private static string ExtractVehicleModel(string vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle))
                return string.Empty;
            var parts = vehicle.Split(' ', 3);
            return parts.Length > 2 ? parts[2] : string.Empty;
        }

        #endregion

        /// <summary>
        /// Closing the window is the only way back; no unsaved editor state is checked first.
        /// </summary>
        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
