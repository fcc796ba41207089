/*
 * Backs the quick-report side of the reports window. Initialisation loads every store into
 * in-memory lists, then runs whichever report the list box selects. Each report turns one of those
 * lists into anonymous or record rows for ReportResultsGrid, plus a one-line total in SummaryText.
 * The date-range buttons only rebuild the filtered work-order and invoice lists that most reports
 * read, and then refresh the general counts. Those filtered lists start empty, so reports built on
 * them show nothing until a date range has been applied.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views;

public partial class ReportsWindow : Window
{

    /// <summary>
    /// Each entry pairs the text shown in the list box with the method that fills the grid. The
    /// selection handler depends on items being exactly this tuple shape.
    /// </summary>
    private List<(string Label, Action Action)> _quickReports = [];
    private List<AppointmentSummaryDto> _appointments = [];
    private List<CustomerSummaryDto> _customers = [];
    private List<WorkOrderSummaryDto> _workOrders = [];
    private List<InvoiceSummaryDto> _invoices = [];
    /// <summary>
    /// These hold the date-range subsets of _workOrders and _invoices. Only the date-range methods
    /// replace them, and every report except the customer and inventory ones reads these instead of
    /// the full lists.
    /// </summary>
    private List<WorkOrderSummaryDto> _filteredWorkOrders = [];
    private List<InvoiceSummaryDto> _filteredInvoices = [];
    private List<InventoryPartSummaryDto> _inventoryParts = [];

    private void InitializeQuickReports()
    {
        // This must run before RegisterQuickReports, because that method writes to
        // QuickReportsListBox and RepeatProLabelText, which exist only after the XAML is loaded.
        InitializeComponent();
        Log.Info("ReportsWindow constructed.");
        Loaded += (s, e) => QuickReportsListBox.Focus();
        RegisterQuickReports();
        // The load is fire-and-forget. Its failures are logged inside the method and never reach
        // this caller.
        _ = LoadReferenceDataAsync();
    }

    private void RegisterQuickReports()
    {
        // The order here is the list-box order, and index 0 (Customer Directory) is the report
        // selected at start.
        _quickReports =
        [
            ("Customer Directory",  ShowCustomerDirectory),
            ("Work Orders",         ShowWorkOrderUsage),
            ("Revenue & Payments",  ShowFinancialReport),
            ("Parts Usage",         ShowPartsUsage),
            ("Technician Productivity", ShowEmployeeProductivity),
            ("Inventory Report",    ShowInventoryReport),
            ("Monthly Summary",     ShowMonthlySummary),
            ("Low Stock Alerts",    ShowLowStockAlerts),
            ("Revenue by Service",  ShowRevenueByService),
            ("Customer Lifetime Value", ShowCustomerLifetimeValue),
            ("Repeat Visit Rate",       ShowRepeatVisitRate),
            ("Service Mix Trends",      ShowServiceMixTrends),
        ];

        QuickReportsListBox.ItemsSource = _quickReports;
        QuickReportsListBox.SelectedIndex = 0;
        // The label shows plain "Reports" until a selection is handled, even though index 0 is
        // already selected.
        SetActiveCategory(null);
    }

    // ==================================================================
    // DATA LOADING
    // ==================================================================

    private async Task LoadReferenceDataAsync()
    {
        try
        {
            // The stores are awaited one after another. A null result becomes an empty list, so
            // later code can count and enumerate without null checks.
            _appointments = await AppointmentMemoryStore.Shared.GetAllAsync() ?? [];
            _customers = await CustomerMemoryStore.Shared.GetAllAsync() ?? [];
            _workOrders = await WorkOrderMemoryStore.Shared.GetAllAsync() ?? [];
            _invoices = await InvoiceMemoryStore.Shared.GetAllAsync() ?? [];
            _inventoryParts = await InventoryMemoryStore.Shared.GetAllAsync() ?? [];
            Log.Info($"ReportsWindow: loaded {_appointments.Count} appts, {_customers.Count} customers, {_inventoryParts.Count} inventory parts.");
            QuickReports_SelectionChanged(QuickReportsListBox, null!); // the report selected at start ran before the data was here
        }
        catch (Exception ex)
        {
            Log.Error("Failed to load reference data", ex);
        }
    }

    // ==================================================================
    // QUICK REPORTS
    // ==================================================================

    private void QuickReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selected item must be a (string, Action) tuple. Anything else, including no
        // selection, leaves the grid as it is.
        if (QuickReportsListBox.SelectedItem is not ValueTuple<string, Action>(_, var action))
            return;

        SetActiveCategory(QuickReportsListBox.SelectedItem as (string, Action)?);
        // The report runs without being awaited. RunQuickReportAsync catches its exceptions
        // itself, so an error shows in the message panel instead of escaping the event handler.
        _ = RunQuickReportAsync(action);
    }

    private async Task RunQuickReportAsync(Action action)
    {
        try
        {
            // The overlay is switched off in the finally block, so it is hidden again even when
            // the report throws.
            ShowLoading(true);
            action();
            await Task.Delay(50);
        }
        catch (Exception ex)
        {
            Log.Error("Quick report failed", ex);
            ShowMessage($"Error generating report: {ex.Message}", isError: true);
        }
        finally
        {
            ShowLoading(false);
        }
    }

    /// <summary>
    /// Unlike the other reports, this one also sets the breadcrumb label itself, so the label is
    /// correct when the method is called without a list-box selection.
    /// </summary>
    private void ShowCustomerDirectory()
    {
        // This reads the full customer list, not a date-filtered one, so the date buttons do not
        // change it.
        var customers = _customers ?? [];

        var data = customers.Select(c => new
        {
            c.CustomerId,
            FirstName = ExtractFirstName(c.FullName),
            LastName = ExtractLastName(c.FullName),
            c.FullName,
            Phone = string.IsNullOrWhiteSpace(c.Phone) ? "N/A" : c.Phone,
            Email = string.IsNullOrWhiteSpace(c.Email) ? "N/A" : c.Email,
            c.WorkOrderCount,
        }).ToList();

        ReportResultsGrid.ItemsSource = data;
        SummaryText.Text = $"{customers.Count} customers loaded";
        SetActiveCategory(("Customer Directory", ShowCustomerDirectory));
    }

    private void ShowWorkOrderUsage()
    {
        // The rows come from _filteredWorkOrders, so the grid stays empty until one of the
        // date-range methods has filled it.
        var workOrders = _filteredWorkOrders ?? [];

        var data = workOrders.Select(w => new
        {
            Date = w.CreatedDate.ToString("yyyy-MM-dd"),
            Type = "Work Order",
            Number = w.WorkOrderNumber,
            Reference = w.Vehicle,
            Amount = w.TotalAmount.ToString("C"),
            Status = w.Status,
        });

        ReportResultsGrid.ItemsSource = data.ToList();
        // Revenue is the sum of each order's TotalAmount, not of its item lines.
        var totalRevenue = workOrders.Sum(w => w.TotalAmount);
        SummaryText.Text = $"{workOrders.Count} work orders  |  Revenue: {totalRevenue:C}";
    }

    private void ShowFinancialReport()
    {
        var invoices = _filteredInvoices ?? [];

        var totalRevenue = invoices.Sum(i => i.TotalAmount);

        var data = invoices.Select(i => new
        {
            Date = i.InvoiceDate.ToString("yyyy-MM-dd"),
            Type = "Invoice",
            Number = i.InvoiceNumber,
            Reference = i.WorkOrderNumber,
            Amount = i.TotalAmount.ToString("C"),
            Status = $"{i.Status} (Paid: {i.AmountPaid:C})",
        });

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text =
            $"{invoices.Count} invoices  |  Revenue: {totalRevenue:C}";
    }

    private void ShowPartsUsage()
    {
        var workOrders = _filteredWorkOrders ?? [];

        // Items from every filtered order are flattened into one sequence, and an order whose
        // Items is null adds no lines.
        var allItems = workOrders.SelectMany(w => w.Items ?? []);
        var partItems = allItems.Where(i => IsItemType(i.ItemType, ItemType.Part)).ToList();

        // The cost total is the sum of each part line's Total, the same value shown in the Total
        // column.
        var totalCost = partItems.Sum(i => i.Total);

        var data = partItems.Select(i => new
        {
            i.Description,
            Quantity = i.Quantity.ToString("F1"),
            Unit = i.UnitPrice.ToString("C"),
            Total = i.Total.ToString("C"),
        });

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text = $"{partItems.Count} parts used  |  Cost: {totalCost:C}";
    }

    private void ShowEmployeeProductivity()
    {
        var workOrders = _filteredWorkOrders ?? [];

        var laborItems = workOrders
            .SelectMany(w => w.Items ?? [])
            .Where(i => IsItemType(i.ItemType, ItemType.Labor))
            .ToList();

        var totalLaborRevenue = laborItems.Sum(i => i.Total);
        // When LaborHours is null, Quantity counts as the hours. The per-row Hours column uses the
        // same fallback, so the rows add up to this total.
        var totalLaborHours = laborItems.Sum(i => i.LaborHours ?? i.Quantity);

        var data = laborItems.Select(i => new
        {
            Description = i.Description,
            Hours = (i.LaborHours ?? i.Quantity).ToString("F1"),
            Rate = (i.LaborRate ?? i.UnitPrice).ToString("C"),
            Revenue = i.Total.ToString("C"),
        });

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text = $"{laborItems.Count} labor entries  |  Revenue: {totalLaborRevenue:C}  |  Hours: {totalLaborHours:F1}";
    }

    private void ShowInventoryReport()
    {
        var parts = _inventoryParts ?? [];
        // Low stock includes parts exactly at the minimum. For example, 5 on hand with a minimum
        // of 5 counts.
        var lowStock = parts.Where(p => p.QuantityOnHand <= p.MinimumStockLevel).ToList();
        // Stock value is on-hand quantity times cost price for each part. For example, 4 units at
        // 2.50 add 10.00.
        var totalValue = parts.Sum(p => p.QuantityOnHand * p.CostPrice);

        var data = parts.Select(p => new
        {
            SKU = p.PartNumber,
            Name = p.PartName,
            Category = p.Category.ToString(),
            OnHand = p.QuantityOnHand,
            Reorder = p.MinimumStockLevel,
            Cost = p.CostPrice.ToString("C"),
            Supplier = p.Supplier,
        });

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text = $"{parts.Count} items  |  Low Stock: {lowStock.Count}  |  Total Value: {totalValue:C}";
    }

    private void ShowMonthlySummary()
    {
        var workOrders = _filteredWorkOrders ?? [];
        var invoices = _filteredInvoices ?? [];

        // Only completed orders are grouped, and they are grouped by the year and month they were
        // completed. Invoices, however, are matched by their invoice date.
        var periodOrders = workOrders
            .Where(w => w.CompletedDate.HasValue)
            .GroupBy(w => new { w.CompletedDate.Value.Year, w.CompletedDate.Value.Month });

        // The key is an anonymous type. Anonymous types with the same property names and types in
        // the same order share a type with value equality, so the key built later in the row
        // selector finds these entries.
        var invoiceLookup = invoices
            .GroupBy(i => new { i.InvoiceDate.Year, i.InvoiceDate.Month })
            .ToDictionary(g => g.Key, g => (Count: g.Count(), Revenue: g.Sum(i => i.TotalAmount)));

        var rows = periodOrders.Select(g =>
        {
            var key = new { g.Key.Year, g.Key.Month };
            // A month with completed orders but no invoices leaves inv as the default tuple, so
            // that row shows 0 invoices and 0 revenue. Months that have invoices but no completed
            // orders produce no row at all.
            invoiceLookup.TryGetValue(key, out var inv);
            return new
            {
                Period = $"{g.Key.Year}-{g.Key.Month:D2}",
                WorkOrders = g.Count(),
                OrderRevenue = g.Sum(w => w.TotalAmount),
                Invoices = inv.Count,
                InvoiceRevenue = inv.Revenue,
            };
        }).OrderByDescending(x => x.Period).ToList();

        ReportResultsGrid.ItemsSource = rows;
        // The totals cover completed orders only, so they can be lower than the work-order count
        // of the current filter.
        var totalOrders = rows.Sum(r => r.WorkOrders);
        var totalOrderRevenue = rows.Sum(r => r.OrderRevenue);
        SummaryText.Text = $"{rows.Count} months  |  {totalOrders} orders  |  Revenue: {totalOrderRevenue:C}";
    }

    private void ShowLowStockAlerts()
    {
        var parts = _inventoryParts ?? [];
        var lowStock = parts
            .Where(p => p.QuantityOnHand <= p.MinimumStockLevel)
            .OrderBy(p => p.QuantityOnHand - p.MinimumStockLevel)
            .ToList();

        var data = lowStock.Select(p => new
        {
            SKU = p.PartNumber,
            Name = p.PartName,
            Category = p.Category.ToString(),
            OnHand = p.QuantityOnHand,
            Reorder = p.MinimumStockLevel,
            Shortage = p.MinimumStockLevel - p.QuantityOnHand,
            Supplier = p.Supplier,
        });

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text = $"{lowStock.Count} items at or below reorder level  |  Total shortage: {lowStock.Sum(p => p.MinimumStockLevel - p.QuantityOnHand)}";
    }

    private void ShowRevenueByService()
    {
        var workOrders = _filteredWorkOrders ?? [];
        var allItems = workOrders.SelectMany(w => w.Items ?? []);

        // Each item lands in one of four buckets: Parts, Labor, Services or Other. GetCategoryName
        // decides which, so the dictionary has at most four keys.
        var categoryRevenue = allItems
            .GroupBy(i => GetCategoryName(i.ItemType))
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Total));

        var totalRevenue = categoryRevenue.Values.Sum();

        var data = categoryRevenue
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new
            {
                Category = kv.Key,
                Revenue = kv.Value.ToString("C"),
                Share = totalRevenue > 0 ? ((kv.Value / totalRevenue) * 100).ToString("F1") + "%" : "0%",
            });

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text = $"Total Revenue: {totalRevenue:C}  |  {categoryRevenue.Count} categories";
    }

    private void ShowCustomerLifetimeValue()
    {
        var customers = _customers ?? [];

        // Customers who have spent nothing are dropped, and the list is cut to the 50 highest
        // spenders.
        var data = customers
            .Where(c => c.TotalSpent > 0)
            .OrderByDescending(c => c.TotalSpent)
            .Take(50)
            .Select(c => new
            {
                CustomerId = c.CustomerId,
                Name = c.FullName,
                TotalSpent = c.TotalSpent,
                Orders = c.WorkOrderCount,
                FirstVisit = c.CreatedDate,
                LastVisit = c.LastVisit,
            })
            .ToList();

        ReportResultsGrid.ItemsSource = data;
        // The combined value covers only the rows shown, which is at most 50 customers, not all
        // customers.
        var totalCLV = data.Sum(d => d.TotalSpent);
        SummaryText.Text = $"Top {data.Count} customers  |  Combined Lifetime Value: {totalCLV:C}";
    }

    private void ShowRepeatVisitRate()
    {
        // Customers with no work orders are left out of the base, so the rate is measured among
        // customers who have visited at least once.
        var customers = (_customers ?? []).Where(c => c.WorkOrderCount > 0).ToList();
        var repeatCustomers = customers.Where(c => c.WorkOrderCount >= 2).ToList();

        // The cast to decimal prevents integer division. For example, 3 repeat customers out of 12
        // gives 25.0 rather than 0. With no visiting customers the rate is 0.
        var rate = customers.Count > 0
            ? ((decimal)repeatCustomers.Count / customers.Count) * 100
            : 0m;

        var data = repeatCustomers
            .OrderByDescending(c => c.WorkOrderCount)
            .Select(c => new RepeatVisitRow(
                c.FullName,
                string.IsNullOrWhiteSpace(c.Phone) ? "N/A" : c.Phone,
                c.WorkOrderCount,
                c.CreatedDate.ToString("yyyy-MM-dd"),
                c.LastVisit?.ToString("yyyy-MM-dd") ?? "N/A",
                c.TotalSpent));

        ReportResultsGrid.ItemsSource = data.ToList();
        SummaryText.Text = $"Overall Repeat Rate: {rate:F1}%  |  {repeatCustomers.Count} of {customers.Count} customers returned";
    }

    private void ShowServiceMixTrends()
    {
        var workOrders = _filteredWorkOrders ?? [];
        // Completed orders are grouped by completion month, newest first by year and then by
        // month, and only the twelve most recent months that have any completed order are kept.
        var grouped = workOrders
            .Where(w => w.CompletedDate.HasValue)
            .GroupBy(w => new { w.CompletedDate.Value.Year, w.CompletedDate.Value.Month })
            .OrderByDescending(g => g.Key.Year)
            .ThenByDescending(g => g.Key.Month)
            .Take(12);

        var rows = grouped.Select(g =>
        {
            var items = g.SelectMany(w => w.Items ?? []);
            // The items are enumerated once for labor and again for parts. Service and other lines
            // count in Revenue but in neither of these two columns.
            var laborRev = items.Where(i => IsItemType(i.ItemType, ItemType.Labor)).Sum(i => i.Total);
            var partsRev = items.Where(i => IsItemType(i.ItemType, ItemType.Part)).Sum(i => i.Total);
            return new
            {
                Period = $"{g.Key.Year}-{g.Key.Month:D2}",
                WorkOrders = g.Count(),
                Revenue = g.Sum(w => w.TotalAmount),
                LaborRevenue = laborRev.ToString("C"),
                PartsRevenue = partsRev.ToString("C"),
            };
        }).ToList();

        ReportResultsGrid.ItemsSource = rows;
        SummaryText.Text = $"{rows.Count} months  |  {rows.Sum(r => r.WorkOrders)} total work orders";
    }

    // ==================================================================
    // QUERY EXECUTION (Date Range Buttons)
    // ==================================================================

    private async void RunMonthly_Click(object sender, RoutedEventArgs e) => await RunLastDaysAsync(30);
    /// <summary>
    /// Each button only rebuilds the filtered lists and the summary counts. The grid keeps showing
    /// the last report until another report is selected.
    /// </summary>
    private async void Run7Days_Click(object sender, RoutedEventArgs e) => await RunLastDaysAsync(7);
    private async void RunQuarterly_Click(object sender, RoutedEventArgs e) => await RunLastQuarterAsync();
    private async void RunYTD_Click(object sender, RoutedEventArgs e) => await RunYearToDateAsync();
    private async void RunYearly_Click(object sender, RoutedEventArgs e) => await RunYearlyAsync();

    private async Task RunLastDaysAsync(int days)
    {
        try
        {
            ShowLoading(true);
            HideMessage();

            // The end is midnight of tomorrow, and the upper bound is exclusive, so all of today
            // is included. With days = 7, the start is six days before today at midnight, which
            // gives seven calendar days.
            var end = DateTime.Today.AddDays(1); // today included
            var start = end.AddDays(-days);

            _filteredWorkOrders = _workOrders
                .Where(w => w.CreatedDate >= start && w.CreatedDate < end)
                .ToList();

            _filteredInvoices = _invoices
                .Where(i => i.InvoiceDate >= start && i.InvoiceDate < end)
                .ToList();

            // The summary is replaced with overall counts rather than the output of the selected
            // report.
            UpdateDataSummary();
            Log.Info($"Date filter: last {days} days: {start:d} - {end:d}");
        }
        catch (Exception ex)
        {
            Log.Error("Date filter failed", ex);
            ShowMessage($"Error: {ex.Message}", isError: true);
        }
        finally
        {
            ShowLoading(false);
        }
    }

    private async Task RunLastQuarterAsync()
    {
        try
        {
            ShowLoading(true);
            HideMessage();

            var end = DateTime.Today;
            // This gives a zero-based quarter number: months 1–3 give 0, 4–6 give 1, 7–9 give 2
            // and 10–12 give 3.
            var currentQuarter = (end.Month - 1) / 3;
            // For example, in month 5 the current quarter is 1 and the start is month 1 of this
            // year. In month 11 the current quarter is 3 and the start is month 7.
            var start = new DateTime(end.Year, Math.Max(currentQuarter - 1, 0) * 3 + 1, 1); // the last quarter's start
            // In the first quarter the previous quarter belongs to last year, so the clamped value
            // above is replaced with October 1 of the previous year. The end then becomes January
            // 1 of this year.
            if (currentQuarter == 0)
                start = new DateTime(end.Year - 1, 10, 1);
            end = start.AddMonths(3); // the last whole quarter, up to the start of this one

            _filteredWorkOrders = _workOrders
                .Where(w => w.CreatedDate >= start && w.CreatedDate < end)
                .ToList();

            _filteredInvoices = _invoices
                .Where(i => i.InvoiceDate >= start && i.InvoiceDate < end)
                .ToList();

            UpdateDataSummary();
            Log.Info($"Quarter filter: {start:d} - {end:d}");
        }
        catch (Exception ex)
        {
            Log.Error("Quarter filter failed", ex);
            ShowMessage($"Error: {ex.Message}", isError: true);
        }
        finally
        {
            ShowLoading(false);
        }
    }

    private async Task RunYearToDateAsync()
    {
        try
        {
            ShowLoading(true);
            HideMessage();

            // The range runs from January 1 of the current year through the end of today, with the
            // same exclusive upper bound that RunLastDaysAsync uses.
            var start = new DateTime(DateTime.Today.Year, 1, 1);
            var end = DateTime.Today.AddDays(1); // today included

            _filteredWorkOrders = _workOrders
                .Where(w => w.CreatedDate >= start && w.CreatedDate < end)
                .ToList();

            _filteredInvoices = _invoices
                .Where(i => i.InvoiceDate >= start && i.InvoiceDate < end)
                .ToList();

            UpdateDataSummary();
        }
        catch (Exception ex)
        {
            Log.Error("YTD filter failed", ex);
            ShowMessage($"Error: {ex.Message}", isError: true);
        }
        finally
        {
            ShowLoading(false);
        }
    }

    private async Task RunYearlyAsync()
    {
        try
        {
            ShowLoading(true);
            HideMessage();

            var start = DateTime.Today.AddYears(-1); // the last twelve months
            // Only a lower bound is applied, so records dated after today are also included in
            // this range.
            _filteredWorkOrders = _workOrders.Where(w => w.CreatedDate >= start).ToList();
            _filteredInvoices = _invoices.Where(i => i.InvoiceDate >= start).ToList();

            UpdateDataSummary();
        }
        catch (Exception ex)
        {
            Log.Error("Yearly filter failed", ex);
            ShowMessage($"Error: {ex.Message}", isError: true);
        }
        finally
        {
            ShowLoading(false);
        }
    }

    // ==================================================================
    // SHARED DATA ENTRY POINT
    // ==================================================================

    public void SetRecords(IEnumerable<AppointmentSummaryDto> appointments)
    {
        // A null argument becomes an empty list. Only the appointments are replaced, and the 7-day
        // filter is then applied to the work orders and invoices that are already loaded.
        _appointments = appointments?.ToList() ?? [];
        _ = RunLastDaysAsync(7);
    }

    // ==================================================================
    // ACTIVE CATEGORY
    // ==================================================================

    private void SetActiveCategory((string Label, Action Action)? category)
    {
        // With no category, or a null label, the text is plain "Reports". Otherwise the label is
        // appended after "Reports / ".
        RepeatProLabelText.Text = category?.Label is { } actualLabel ? $"Reports / {actualLabel}" : "Reports";
    }

    // ==================================================================
    // HELPERS
    // ==================================================================

    private void UpdateDataSummary()
    {
        // Customers and inventory are counted from the full lists, while orders and invoices come
        // from the current date filter.
        var workOrders = _filteredWorkOrders ?? [];
        var customers = _customers ?? [];
        var invoices = _filteredInvoices ?? [];
        var parts = _inventoryParts ?? [];

        SummaryText.Text =
            $"{workOrders.Count} orders  |  {customers.Count} customers  |  {invoices.Count} invoices  |  {parts.Count} inventory";
    }

    private void ShowLoading(bool show)
    {
        LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowMessage(string message, bool isError)
    {
        MessageText.Text = message;
        // The two fixed hex colours set the panel background, one for errors and one for other
        // messages. A new brush is created on every call.
        MessagePanel.Background = isError
            ? new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B0808"))
            : new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0D3310"));
        MessagePanel.Visibility = Visibility.Visible;
    }

    private void HideMessage() => MessagePanel.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The checks run in a fixed order: Part, then Labor, then Service. The first match wins, and a
    /// type matching none of them is counted as "Other".
    /// </summary>
    private static string GetCategoryName(string itemType) =>
        IsItemType(itemType, ItemType.Part) ? "Parts"
        : IsItemType(itemType, ItemType.Labor) ? "Labor"
        : IsItemType(itemType, ItemType.Service) ? "Services"
        : "Other";

    // ==================================================================
    // RECORD MODELS
    // ==================================================================

    private record RepeatVisitRow(string Name, string Phone, int Visits, string FirstVisit, string LastVisit, decimal TotalSpent);

    // ==================================================================
    // NAME SPLITTING HELPERS
    // ==================================================================

    private static string SplitFirstName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return "";

        // Trimming and dropping empty entries means repeated spaces add no empty words. For
        // example, " first  middle last " splits into three words.
        var words = fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 0 ? words[0] : "";
    }

    private static string SplitLastName(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return "";

        var words = fullName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word after the first becomes the last name, so "first middle last" gives "middle
        // last". A single-word name gives an empty last name.
        return words.Length > 1 ? string.Join(" ", words.Skip(1)) : "";
    }
}
