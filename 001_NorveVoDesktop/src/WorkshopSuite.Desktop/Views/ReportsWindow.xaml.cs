/*
 * Builds workshop reports in a window and shows each one in a data grid. Customer, inventory and
 * customer-insight reports query a new WorkshopDbContext for each action. Financial and technician
 * reports come through the shared TenantApiClient. Most rows are anonymous types, so code that
 * reads them back (customer selection, PDF export) finds values by property name through
 * reflection. The insight reports share one results area in which only one grid is visible at a
 * time. The PDF export reads whatever the financial grid currently holds, so a financial report
 * must be generated first.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Services;
using WorkshopSuite.ViewModels;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Writes the rows currently bound to the financial grid to a PDF at a path the user picks.
        /// The page has a logo and company header, a six-column table and a footer with page
        /// numbers. Any failure while building or saving the file ends in an error dialog rather
        /// than an exception.
        /// </summary>
        private void ExportFinancialPdf_Click(object sender, RoutedEventArgs e)
        {
            // The grid is set to null when a report returns no rows, so this check also covers an
            // empty report as well as one that was never generated.
            if (FinancialReportGrid.ItemsSource == null)
            {
                MessageBox.Show(
                    "Please generate a financial report before exporting.",
                    "Nothing to Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "PDF Files (*.pdf)|*.pdf",
                    FileName = "FinancialReport.pdf"
                };

                // ShowDialog returns a nullable bool, so cancelling (false) and closing (null)
                // both end the export here.
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // QuestPDF needs a license type set before it will generate a document.
                QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

                // Company settings and the logo are optional: if the database read fails or there
                // are no settings, the header falls back to the default name and leaves out the
                // logo.
                CompanySettings? settings = null;
                byte[]? logoBytes = null;
                try
                {
                    using var db = new WorkshopDbContext();
                    settings = db.CompanySettings.AsNoTracking().FirstOrDefault();
                    if (!string.IsNullOrEmpty(settings?.LogoBase64))
                    {
                        // A logo string that is not valid Base64 only drops the logo. It does not
                        // stop the export.
                        try { logoBytes = System.Convert.FromBase64String(settings.LogoBase64); }
                        catch { logoBytes = null; }
                    }
                }
                catch { }

                // Takes a snapshot of the bound rows before the document is built. Their runtime
                // type is read per row later, so any row type with the expected property names
                // will work.
                var rows = FinancialReportGrid.ItemsSource.Cast<object>().ToList();

                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(30);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(10));

                        page.Header().Row(row =>
                        {
                            // With a logo, the header row gets a fixed 50 x 50 image slot followed
                            // by a 10-point spacer, and the title column takes the remaining
                            // width. Without a logo, the title starts at the left margin.
                            if (logoBytes != null)
                            {
                                row.ConstantItem(50)
                                    .Height(50)
                                    .Image(logoBytes)
                                    .FitArea();
                                row.ConstantItem(10);
                            }

                            row.RelativeItem()
                                .Column(col =>
                                {
                                    col.Item().Text(settings?.CompanyName ?? "NorveVo")
                                        .FontSize(16)
                                        .SemiBold()
                                        .FontColor(Colors.Blue.Darken3);

                                    col.Item().Text("Financial Summary Report")
                                        .FontSize(11)
                                        .FontColor(Colors.Orange.Darken2);
                                });
                        });

                        page.Content().Table(table =>
                        {
                            // The Period column takes all the width left after the five fixed
                            // numeric columns (80 + 4 × 90 = 440 points).
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.ConstantColumn(80);
                                columns.ConstantColumn(90);
                                columns.ConstantColumn(90);
                                columns.ConstantColumn(90);
                                columns.ConstantColumn(90);
                            });

                            // The table fills cells row by row, so these six headers and the six
                            // cells added per data row must stay in step with the six columns
                            // defined above.
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCell).Text("Period");
                                header.Cell().Element(HeaderCell).Text("Work Orders");
                                header.Cell().Element(HeaderCell).Text("Parts");
                                header.Cell().Element(HeaderCell).Text("Labor");
                                header.Cell().Element(HeaderCell).Text("Total");
                                header.Cell().Element(HeaderCell).Text("Avg Ticket");
                            });

                            foreach (var item in rows)
                            {
                                // The row type is looked up once per row and reused for its six
                                // property reads.
                                var type = item.GetType();

                                // Values are printed as their default string form, with no
                                // currency or number formatting applied. A missing property prints
                                // an empty cell.
                                table.Cell().Element(BodyCell).Text(GetValue(type, item, "Period"));
                                table.Cell().Element(BodyCell).Text(GetValue(type, item, "WorkOrderCount"));
                                table.Cell().Element(BodyCell).Text(GetValue(type, item, "PartsRevenue"));
                                table.Cell().Element(BodyCell).Text(GetValue(type, item, "LaborRevenue"));
                                table.Cell().Element(BodyCell).Text(GetValue(type, item, "TotalRevenue"));
                                table.Cell().Element(BodyCell).Text(GetValue(type, item, "AvgTicket"));
                            }
                        });

                        // Produces a footer such as "Generated by NorveVo • 2 / 5", where the page
                        // counts are filled in by QuestPDF.
                        page.Footer()
                            .AlignCenter()
                            .Text(x =>
                            {
                                x.Span("Generated by NorveVo • ");
                                x.CurrentPageNumber();
                                x.Span(" / ");
                                x.TotalPages();
                            });
                    });
                })
                .GeneratePdf(dialog.FileName);

                MessageBox.Show(
                    "Financial report PDF exported successfully.",
                    "Export Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error exporting PDF:\n\n{ex.Message}",
                    "Export Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Header cell style: light grey fill, 4-point padding and a full 1-point border.
        /// </summary>
        private static IContainer HeaderCell(IContainer c)
            => c.Background(QuestPDF.Helpers.Colors.Grey.Lighten2).Padding(4).Border(1);

        /// <summary>
        /// Boxed cell style with 3-point padding and a full border.
        /// </summary>
        private static IContainer Cell(IContainer c)
            => c.Padding(3).Border(1);

        /// <summary>
        /// Body cell style: small vertical padding and only a light bottom rule, so data rows read
        /// as lines and not as boxes.
        /// </summary>
        private static IContainer BodyCell(IContainer c)
            => c.PaddingVertical(2).BorderBottom(1).BorderColor(Colors.Grey.Lighten2);

        /// <summary>
        /// Reads a property by name from an object of any type. If the property does not exist, or
        /// its value is null, the result is an empty string.
        /// </summary>
        private static string GetValue(Type type, object item, string property)
            => System.Convert.ToString(type.GetProperty(property)?.GetValue(item)) ?? string.Empty;

        /// <summary>
        /// One client for the window's lifetime. Both the financial and the technician report use
        /// it.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();

        public ReportsWindow()
        {
            // InitializeComponent must run first, because the later steps touch named controls
            // that exist only after the XAML is loaded.
            InitializeComponent();
            InitializeDates();
            InitializeLocalApiOverview();
            InitializeQuickReports();
            InitializeViewModel(new ReportsViewModel());
            InitializeStockReports(new ReportService());
            InitializeIntelligenceTabs();
        }

        #region Initialization

        /// <summary>
        /// Presets a 30-day window ending today for the financial and technician reports. The date
        /// pickers for top, repeat and at-risk customers are not set here, so those reports ask for
        /// dates until the user picks them.
        /// </summary>
        private void InitializeDates()
        {
            var today = DateTime.Today;
            var thirtyDaysAgo = today.AddDays(-30);

            FinancialFromDate.SelectedDate = thirtyDaysAgo;
            FinancialToDate.SelectedDate = today;

            TechFromDate.SelectedDate = thirtyDaysAgo;
            TechToDate.SelectedDate = today;
        }

        #endregion

        #region Customer Reports

        /// <summary>
        /// Searches while the user types. An empty term, or one shorter than 2 characters, clears
        /// both customer grids. A term of exactly 2 characters leaves the grids as they are. A
        /// search starts only at 3 characters or more.
        /// </summary>
        private async void CustomerSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var searchTerm = CustomerSearchBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(searchTerm) || searchTerm.Length < 2)
            {
                CustomerListGrid.ItemsSource = null;
                CustomerHistoryGrid.ItemsSource = null;
                return;
            }

            if (searchTerm.Length >= 3)
            {
                await SearchCustomersAsync(searchTerm);
            }
        }

        /// <summary>
        /// Explicit search via button or Enter key. Unlike typing, this runs for any non-blank
        /// term, including 1 or 2 characters.
        /// </summary>
        private async void LoadCustomerHistory_Click(object sender, RoutedEventArgs e)
        {
            var searchTerm = CustomerSearchBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                MessageBox.Show(
                    "Please enter a customer name, phone, or email to search.",
                    "Search Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            await SearchCustomersAsync(searchTerm);
        }

        /// <summary>
        /// Finds customers whose first name, last name or email contains the term
        /// case-insensitively, or whose phone contains it exactly as typed. Matches are sorted by
        /// last then first name. A single match loads that customer's history straight away, and no
        /// matches clear the history grid.
        /// </summary>
        private async Task LoadCustomerListAsync(string searchTerm)
        {
            try
            {
                await using var context = new WorkshopDbContext();

                // Names and emails are lowercased on both sides for a case-insensitive match. The
                // phone comparison uses the raw term, because digits have no case.
                var normalized = searchTerm.ToLower();

                // The null checks keep a customer missing one field searchable on the others. The
                // name concatenation gives "First Last", or " Last" when the first name is null.
                var result = await context.Customers
                    .Where(c =>
                        (c.FirstName != null && c.FirstName.ToLower().Contains(normalized)) ||
                        (c.LastName != null && c.LastName.ToLower().Contains(normalized)) ||
                        (c.PhoneNumber != null && c.PhoneNumber.Contains(searchTerm)) ||
                        (c.Email != null && c.Email.ToLower().Contains(normalized)))
                    .OrderBy(c => c.LastName)
                    .ThenBy(c => c.FirstName)
                    .Select(c => new
                    {
                        CustomerId = c.CustomerId,
                        CustomerName = (c.FirstName ?? "") + " " + (c.LastName ?? ""),
                        c.PhoneNumber,
                        c.Email
                    })
                    .ToListAsync();

                // The grid is bound before the count checks, so an empty result still clears the
                // previous list.
                CustomerListGrid.ItemsSource = result;

                if (result.Count == 0)
                {
                    CustomerHistoryGrid.ItemsSource = null;
                    return;
                }

                if (result.Count == 1)
                {
                    await LoadCustomerHistoryAsync(result[0].CustomerId);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error loading customers:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The list rows are anonymous objects, so CustomerId is read by reflection. If a row type
        /// ever lacks that property, the selection is ignored.
        /// </summary>
        private async void CustomerListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CustomerListGrid.SelectedItem == null) // no customer selected --> clear history
            {
                CustomerHistoryGrid.ItemsSource = null;
                return;
            }

            // get c.id from selected customer

            var selected = CustomerListGrid.SelectedItem;
            var prop = selected.GetType().GetProperty("CustomerId"); // customer id from customer list
            if (prop == null) return;

            // Assumes CustomerId is a non-null int. A null value would throw on unboxing here.
            var customerId = (int)prop.GetValue(selected)!;
            await LoadCustomerHistoryAsync(customerId);
        }

        /// <summary>
        /// Loads a customer's work orders, newest first, each with a total and its item lines
        /// merged by description and unit price, and binds them to the history grid. Errors are
        /// shown in a dialog.
        /// </summary>
        private async Task LoadCustomerItemHistoryAsync(int customerId)
        {
            try
            {
                await using var context = new WorkshopDbContext();

                // The reference is zero-padded to five digits, so work order 42 becomes "WO00042".
                // RawItems is projected with each order so that the grouping below can run in
                // memory.
                var history = await context.WorkOrders
                    .Where(jc => jc.CustomerId == customerId)
                    .OrderByDescending(jc => jc.CreatedDate)
                    .Select(jc => new
                    {
                        ReferenceNumber = "WO" + jc.WorkOrderId.ToString("D5"),
                        Date = jc.CreatedDate,
                        jc.Description,
                        AdminStatus = jc.Status.ToString(),
                        TotalAmount = jc.WorkOrderItems.Sum(ji => ji.Total),
                        RawItems = jc.WorkOrderItems
                    })
                    .ToListAsync();

                var simplifiedList = history.Select(jc =>
                {
                    // Lines with the same description and unit price become one row. For example,
                    // two "Oil filter" lines at 12.50 with quantities 1 and 2 become one line with
                    // quantity 3 and a total of 37.50. The type shown is taken from the first line
                    // in the group.
                    var blendedJobItems = jc.RawItems
                        .GroupBy(i => new { i.Description, i.UnitPrice })
                        .Select(grp => new
                        {
                            // group by description and unit price
                            grp.Key.Description,
                            grp.Key.UnitPrice,
                            // show new qty and new total
                            Quantity = grp.Sum(i => (int?)i.Quantity) ?? 0,
                            TotalPrice = grp.Sum(i => (decimal?)i.Total) ?? 0m,
                            Type = grp.FirstOrDefault()?.ItemType.ToString() ?? string.Empty,
                        })
                        .ToList();

                    return new
                    {
                        jc.ReferenceNumber,
                        jc.Date,
                        jc.Description,
                        jc.AdminStatus,
                        jc.TotalAmount,
                        JobItems = blendedJobItems
                    };
                }).ToList();

                CustomerHistoryGrid.ItemsSource = simplifiedList;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error loading customer history:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Enter runs the same search as the button. The click handler never reads its event args,
        /// which is why null is passed.
        /// </summary>
        private void CustomerSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                LoadCustomerHistory_Click(sender, null!);
            }
        }

        #endregion

        #region Financial Reports

        /// <summary>
        /// Asks the tenant API for revenue grouped by the period chosen in the combo box, then
        /// binds the result sorted by Period. That bound list is what the PDF export later reads.
        /// </summary>
        private async void GenerateFinancialReportGrouped_Click(object sender, RoutedEventArgs e)
        {
            if (FinancialFromDate.SelectedDate == null ||
                FinancialToDate.SelectedDate == null)
            {
                MessageBox.Show(
                    "Please select both start and end dates.",
                    "Date Range Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var fromDate = FinancialFromDate.SelectedDate.Value;
            // Moves the end to midnight after the chosen day, so the whole last day falls in the
            // range when the bound is treated as exclusive.
            var toDate = FinancialToDate.SelectedDate.Value.AddDays(1);
            // The grouping is taken from the selected item's Tag. With nothing selected it
            // defaults to "Day".
            var groupBy = (FinancialGroupBy.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Day";

            try
            {
                var report = await _tenantApiClient.GetFinancialReportAsync(
                    fromDate, toDate, groupBy);

                if (report == null || report.Count == 0)
                {
                    MessageBox.Show(
                        "No data found for the selected date range.",
                        "No Results",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // Clearing the grid also makes a later PDF export report that there is nothing
                    // to export.
                    FinancialReportGrid.ItemsSource = null;
                    return;
                }

                FinancialReportGrid.ItemsSource = report.OrderBy(x => x.Period).ToList();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error generating financial report:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion

        #region Technician Reports

        /// <summary>
        /// Fetches technician performance for the chosen days from the tenant API. The end date is
        /// extended by one day, the same as the financial report. An empty or null result clears
        /// the grid.
        /// </summary>
        private async void GenerateTechnicianReport_Click(object sender, RoutedEventArgs e)
        {
            if (TechFromDate.SelectedDate == null ||
                TechToDate.SelectedDate == null)
            {
                MessageBox.Show(
                    "Please select both start and end dates.",
                    "Date Range Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var fromDate = TechFromDate.SelectedDate.Value;
            var toDate = TechToDate.SelectedDate.Value.AddDays(1);

            try
            {
                var report = await _tenantApiClient.GetTechnicianReportAsync(fromDate, toDate);

                if (report == null || report.Count == 0)
                {
                    MessageBox.Show(
                        "No technician performance data found for the selected date range.",
                        "No Results",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    TechnicianReportGrid.ItemsSource = null;
                    return;
                }

                TechnicianReportGrid.ItemsSource = report;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error generating technician report:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion

        #region Customer Insights Reports

        /// <summary>
        /// Runs the inventory report named by the Tag of the selected combo item. A tag with no
        /// matching case does nothing and shows no message.
        /// </summary>
        private async void GenerateInventoryItemsReport_Click(object sender, RoutedEventArgs e)
        {
            if (InventoryReportTypeCombo.SelectedItem is not ComboBoxItem selectedItem)
            {
                MessageBox.Show(
                    "Please select a report type.",
                    "Selection Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A missing Tag becomes an empty string, which matches no case.
            var reportType = selectedItem.Tag?.ToString() ?? string.Empty;

            try
            {
                // Every branch is awaited inside this using block, so the context stays alive
                // until the chosen report has finished querying.
                await using var context = new WorkshopDbContext();

                switch (reportType)
                {
                    case "LowStock":
                        await LoadLowStockReport(context);
                        break;

                    case "AllParts":
                        await LoadAllPartsReport(context);
                        break;

                    case "HighValue":
                        await LoadHighValueReport(context);
                        break;

                    case "FastMoving":
                        await LoadFastMovingReport(context);
                        break;

                    case "SlowMoving":
                        await LoadSlowMovingReport(context);
                        break;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error generating inventory report:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists parts at or below their minimum stock level, sorted by part number. Equality
        /// counts as low: 5 on hand with a minimum of 5 is included.
        /// </summary>
        private async Task LoadLowStockItemsReport(WorkshopDbContext context)
        {
            var result = await context.InventoryParts
                .Where(i => i.QuantityOnHand <= i.MinimumStockLevel)
                .OrderBy(i => i.PartNumber)
                .Select(i => new
                {
                    i.PartNumber,
                    i.PartName,
                    i.QuantityOnHand,
                    i.MinimumStockLevel,
                    i.SellingPrice
                })
                .ToListAsync();

            // Each insight report makes its own grid the only visible one and collapses the other
            // four.
            InventoryReportResultsGrid.Visibility = Visibility.Visible;
            TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
            JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
            AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
            RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;

            InventoryReportResultsGrid.ItemsSource = result;
        }

        /// <summary>
        /// Lists every part, with the same columns as the low-stock report, sorted by part number.
        /// </summary>
        private async Task LoadAllItemsReport(WorkshopDbContext context)
        {
            var result = await context.InventoryParts
                .OrderBy(i => i.PartNumber)
                .Select(i => new
                {
                    i.PartNumber,
                    i.PartName,
                    i.QuantityOnHand,
                    i.MinimumStockLevel,
                    i.SellingPrice
                })
                .ToListAsync();

            InventoryReportResultsGrid.Visibility = Visibility.Visible;
            TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
            JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
            AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
            RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;

            InventoryReportResultsGrid.ItemsSource = result;
        }

        /// <summary>
        /// Lists the 20 parts holding the most stock value. The value is quantity on hand × selling
        /// price, so 5 units at 40.00 count as 200.00.
        /// </summary>
        private async Task LoadHighValueItemsReport(WorkshopDbContext context)
        {
            // The value is computed inside the query, so ordering and Take(20) happen in the
            // database before rows are loaded.
            var result = await context.InventoryParts
                .OrderByDescending(i => i.QuantityOnHand * i.SellingPrice)
                .Take(20)
                .Select(i => new
                {
                    i.PartNumber,
                    i.PartName,
                    i.QuantityOnHand,
                    i.SellingPrice,
                    TotalValue = i.QuantityOnHand * i.SellingPrice
                })
                .ToListAsync();

            InventoryReportResultsGrid.Visibility = Visibility.Visible;
            TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
            JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
            AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
            RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;

            InventoryReportResultsGrid.ItemsSource = result;
        }

        /// <summary>
        /// Lists up to 20 parts with sale transactions in the last 30 days, ranked by units sold.
        /// Each row also shows the number of sale transactions and the stock on hand.
        /// </summary>
        private async Task LoadFastMovingItemsReport(WorkshopDbContext context)
        {
            // The cutoff uses UTC time, so it is compared with TransactionDate as a UTC value.
            var thirtyDaysAgo = System.DateTime.UtcNow.AddDays(-30);

            // Not run on its own: this filter is built into the part query below as a subquery, so
            // the whole report runs as one database call.
            var recentSalesLines = context.StockTransactions
                .Where(ji => ji.Type == TransactionType.Sale &&
                             ji.TransactionDate >= thirtyDaysAgo);

            // Only parts with at least one recent sale are kept. The nullable sum turns an empty
            // set into 0 instead of failing.
            var result = await context.InventoryParts
                .Where(i =>
                            recentSalesLines.Any(ji => ji.PartId == i.PartId))
                .Select(i => new
                {
                    i.PartNumber,
                    i.PartName,
                    SalesTransactions = recentSalesLines
                        .Count(ji => ji.PartId == i.PartId),
                    UnitsSold = recentSalesLines
                        .Where(ji => ji.PartId == i.PartId)
                        .Sum(ji => (int?)ji.Quantity) ?? 0,
                    i.QuantityOnHand
                })
                .OrderByDescending(x => x.UnitsSold) // the 20 that sold most, not any 20
                .Take(20)
                .ToListAsync();

            // Sorts again in memory by units sold, so the bound list follows the same order as the
            // query's top-20 pick.
            var ordered = result
                .OrderByDescending(x => x.UnitsSold)
                .ToList();

            InventoryReportResultsGrid.Visibility = Visibility.Visible;

            TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
            JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
            AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
            RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;

            InventoryReportResultsGrid.ItemsSource = ordered;
        }

        /// <summary>
        /// Lists up to 20 parts that have stock on hand and no sale transaction in the last 90
        /// days, with their stock value and a fixed status text.
        /// </summary>
        private async Task LoadSlowMovingItemsReport(WorkshopDbContext context)
        {
            var ninetyDaysAgo = System.DateTime.UtcNow.AddDays(-90);

            var recentSalesLines = context.StockTransactions
                .Where(ji => ji.Type == TransactionType.Sale &&
                             ji.TransactionDate >= ninetyDaysAgo);

            // There is no OrderBy before Take(20), so when more than 20 parts qualify, the
            // database decides which 20 are returned.
            var result = await context.InventoryParts
                .Where(i =>
                            i.QuantityOnHand > 0 &&
                            recentSalesLines.All(ji => ji.PartId != i.PartId))
                .Take(20)
                .Select(i => new
                {
                    i.PartNumber,
                    i.PartName,
                    i.QuantityOnHand,
                    i.SellingPrice,
                    TotalValue = i.QuantityOnHand * i.SellingPrice,
                    Status = "No Sales (90 days)"
                })
                .ToListAsync();

            InventoryReportResultsGrid.Visibility = Visibility.Visible;
            TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
            JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
            AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
            RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;

            InventoryReportResultsGrid.ItemsSource = result;
        }

        /// <summary>
        /// Ranks the 20 customers whose work orders in the chosen days have the highest item
        /// totals. Orders with no customer are excluded.
        /// </summary>
        private async void GenerateTopCustomers_Click(object sender, RoutedEventArgs e)
        {
            if (TopCustomersFromDate.SelectedDate == null ||
                TopCustomersToDate.SelectedDate == null)
            {
                MessageBox.Show(
                    "Please select both start and end dates.",
                    "Date Range Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var fromDate = TopCustomersFromDate.SelectedDate.Value;
            // The day after the end date is used with a strict "<" below, so orders created any
            // time on the last chosen day are counted.
            var toDate = TopCustomersToDate.SelectedDate.Value.AddDays(1);

            try
            {
                await using var context = new WorkshopDbContext();

                // Grouped by customer, so every order in a group has the same customer and Max
                // just picks that name. The nullable inner sums let an order with no items count
                // as 0. For example, orders worth 100, 0 and 50 give 150 spent and an average of
                // 50.
                var result = await context.WorkOrders
                    .Where(jc => jc.CreatedDate >= fromDate &&
                                 jc.CreatedDate < toDate &&
                                 jc.CustomerId != null)
                    .GroupBy(jc => jc.CustomerId)
                    .Select(g => new
                    {
                        CustomerName = g.Max(jc => jc.Customer != null
                            ? jc.Customer.FirstName + " " + jc.Customer.LastName
                            : "Unknown"),
                        TotalJobs = g.Count(),
                        TotalSpent = g.Sum(jc => jc.WorkOrderItems.Sum(ji => (decimal?)ji.Total) ?? 0),
                        AvgJobValue = g.Average(jc => jc.WorkOrderItems.Sum(ji => (decimal?)ji.Total) ?? 0)
                    })
                    .OrderByDescending(x => x.TotalSpent)
                    .Take(20)
                    .ToListAsync();

                InventoryReportResultsGrid.Visibility = Visibility.Collapsed;
                TopCustomersResultsGrid.Visibility = Visibility.Visible;
                JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
                AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
                RepeatCustomersResultsGrid.Visibility = Visibility.Collapsed;

                TopCustomersResultsGrid.ItemsSource = result;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error generating top customers report:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Lists up to 100 customers with at least one work order in the chosen days, ordered by
        /// visits in the last 90 days. Each row has visit counts, 90-day spend, last visit and a
        /// risk label.
        /// </summary>
        private async void GenerateRepeatCustomers_Click(object sender, RoutedEventArgs e)
        {
            if (RepeatFromDate.SelectedDate == null || RepeatToDate.SelectedDate == null)
            {
                MessageBox.Show(
                    "Please select both start and end dates.",
                    "Date Range Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var fromDate = RepeatFromDate.SelectedDate.Value;
            var toDate = RepeatToDate.SelectedDate.Value.AddDays(1);

            try
            {
                await using var context = new WorkshopDbContext();

                // Determine minimum visits perceived
                var selectedCombo = RepeatVisitsCombo?.SelectedItem as System.Windows.Controls.ComboBoxItem;
                // The minimum visit count comes from the combo box Tag. A Tag that is not a number
                // makes TryParse set 0, and a zero or negative value falls back to 2.
                int minVisits = 2; // default
                if (selectedCombo != null && selectedCombo.Tag != null)
                {
                    int.TryParse(selectedCombo.Tag.ToString(), out minVisits);
                    if (minVisits <= 0) minVisits = 2;
                }

                // Loads every customer with all work orders and items into memory, and the rest of
                // the report is computed in C#. This works for any data size, but the cost grows
                // with the whole customer table.
                var customers = await context.Customers
                    .Include(c => c.WorkOrders)
                        .ThenInclude(jc => jc.WorkOrderItems)
                    .ToListAsync();

                // Only this filter uses the chosen dates. The visit windows, spend and last visit
                // below are all measured back from the current UTC time over all of the customer's
                // orders. Because this filter keeps only customers with an order in range, the "no
                // orders" branches below are never taken.
                var result = customers
                    .Where(c => c.WorkOrders.Any(jc =>
                        jc.CreatedDate >= fromDate &&
                        jc.CreatedDate < toDate))
                    .Select(c => new
                    {
                        CustomerName = c.FirstName + " " + c.LastName,
                        Email = c.Email,
                        Phone = c.PhoneNumber,
                        Visits30 = c.WorkOrders.Count(jc => jc.CreatedDate >= DateTime.UtcNow.AddDays(-30)),
                        Visits60 = c.WorkOrders.Count(jc => jc.CreatedDate >= DateTime.UtcNow.AddDays(-60)),
                        Visits90 = c.WorkOrders.Count(jc => jc.CreatedDate >= DateTime.UtcNow.AddDays(-90)),
                        TotalVisits = c.WorkOrders.Count(),
                        Total90Days = c.WorkOrders.Where(jc => jc.CreatedDate >= DateTime.UtcNow.AddDays(-90))
                                                  .Sum(jc => jc.WorkOrderItems.Sum(ji => (decimal?)ji.Total) ?? 0),
                        LastVisit = c.WorkOrders.OrderByDescending(jc => jc.CreatedDate).FirstOrDefault() != null ?
                                         c.WorkOrders.OrderByDescending(jc => jc.CreatedDate).First().CreatedDate : (DateTime?)null,
                        DaysSinceVisit = c.WorkOrders.OrderByDescending(jc => jc.CreatedDate).FirstOrDefault() != null ?
                                            (DateTime.UtcNow - c.WorkOrders.OrderByDescending(jc => jc.CreatedDate).First().CreatedDate).Days : int.MaxValue,
                        RiskLevel = c.WorkOrders.Count(jc => jc.CreatedDate >= DateTime.UtcNow.AddDays(-90)) >= minVisits ? "Excellent" :
                                    c.WorkOrders.Count(jc => jc.CreatedDate >= DateTime.UtcNow.AddDays(-90)) >= Math.Max(1, minVisits - 1) ? "Monitor" : "At Risk"
                    })
                    .OrderByDescending(x => x.Visits90)
                    .Take(100)
                    .ToList();

                // Hide other result grids
                InventoryReportResultsGrid.Visibility = Visibility.Collapsed;
                // Repeat and at-risk reports share the repeat grid, whose columns come from
                // whichever result was bound last.
                TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
                JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
                AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
                RepeatCustomersResultsGrid.Visibility = Visibility.Visible;

                RepeatCustomersResultsGrid.ItemsSource = result;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error generating repeat customers report:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Flags customers who used to come in and have gone quiet. The analysis looks only at work
        /// orders inside the chosen range and is measured as of the end of that range.
        /// </summary>
        private async void GenerateAtRiskCustomers_Click(object sender, RoutedEventArgs e)
        {
            if (AtRiskFromDate.SelectedDate == null || AtRiskToDate.SelectedDate == null)
            {
                MessageBox.Show(
                    "Please select a date range for the analysis.",
                    "Date Range Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                await using var context = new WorkshopDbContext();

                // The analysis is made as of the end of the chosen range, on the work orders inside it
                var from = AtRiskFromDate.SelectedDate.Value.Date;
                // "now" is midnight after the chosen end day. d30 and d90 are counted back from
                // it, so the result does not depend on when the report is run.
                var now = AtRiskToDate.SelectedDate.Value.Date.AddDays(1);
                var d30 = now.AddDays(-30);
                var d90 = now.AddDays(-90);

                // The filtered Include loads only the work orders inside the range, so every
                // total, count and last visit below sees only those orders.
                var customers = await context.Customers
                    .Include(c => c.WorkOrders.Where(jc => jc.CreatedDate >= from && jc.CreatedDate < now))
                        .ThenInclude(jc => jc.WorkOrderItems)
                    .ToListAsync();

                // A customer is kept when they have orders in range, their last one is before d30,
                // and 30-day spend is below a quarter of 90-day spend, or 90-day spend is zero.
                // For example, 90 spent in 30 days against 400 in 90 days passes, since 90 < 100.
                // The 100 customers with the oldest last visit are listed first.
                var atRisk = customers
                    .Select(c => new
                    {
                        c.CustomerId,
                        CustomerName = c.FirstName + " " + c.LastName,
                        c.Email,
                        c.PhoneNumber,
                        LastVisit = c.WorkOrders
                            .OrderByDescending(jc => jc.CreatedDate)
                            .Select(jc => (DateTime?)jc.CreatedDate)
                            .FirstOrDefault(),
                        Total30 = c.WorkOrders
                            .Where(jc => jc.CreatedDate >= d30)
                            .Sum(jc => jc.WorkOrderItems.Sum(ji => (decimal?)ji.Total) ?? 0),
                        Total90 = c.WorkOrders
                            .Where(jc => jc.CreatedDate >= d90)
                            .Sum(jc => jc.WorkOrderItems.Sum(ji => (decimal?)ji.Total) ?? 0),
                        TotalJobs = c.WorkOrders.Count()
                    })
                    .Where(c =>
                        c.TotalJobs > 0 &&
                        c.LastVisit.HasValue &&
                        c.LastVisit < d30 && // no visits in last 30 days
                        (c.Total90 == 0 || c.Total30 < c.Total90 * 0.25m)) // sharp drop in spend
                    .OrderBy(c => c.LastVisit)
                    .Take(100)
                    .Select(c => new
                    {
                        c.CustomerName,
                        c.Email,
                        c.PhoneNumber,
                        LastVisitDate = c.LastVisit.HasValue
                            ? c.LastVisit.Value.ToLocalTime().ToString("yyyy-MM-dd")
                            : "N/A",
                        DaysSinceLastVisit = c.LastVisit.HasValue
                            ? (int)(now - c.LastVisit.Value).TotalDays
                            : 0,
                        Spend30 = c.Total30,
                        Spend90 = c.Total90
                    })
                    .ToList();

                // Show unified repeat grid and push filtered results
                InventoryReportResultsGrid.Visibility = Visibility.Collapsed;
                // Reuses the repeat customers grid for these at-risk rows, hiding the other four.
                TopCustomersResultsGrid.Visibility = Visibility.Collapsed;
                JobTypeAnalysisResultsGrid.Visibility = Visibility.Collapsed;
                AgingReceivablesResultsGrid.Visibility = Visibility.Collapsed;
                RepeatCustomersResultsGrid.Visibility = Visibility.Visible;

                RepeatCustomersResultsGrid.ItemsSource = atRisk;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(
                    $"Error generating at-risk customers report:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        #endregion

        /// <summary>
        /// True only when the text names the expected ItemType, ignoring case. Blank text returns
        /// false, and text that does not parse returns false.
        /// </summary>
        private static bool IsItemType(string value, ItemType expected)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Enum.TryParse also accepts numeric strings, so a number matching the expected
            // member's value also returns true.
            return System.Enum.TryParse<ItemType>(value, true, out var parsed) && parsed == expected;
        }

        /// <summary>
        /// Closing the window is the whole of the return to the dashboard.
        /// </summary>
        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns the text before the first space, so "Ana Maria Silva" gives "Ana". Null or blank
        /// input gives an empty string.
        /// </summary>
        private static string ExtractFirstName(string? fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return string.Empty;
            }

            // Splits into at most two parts, so everything after the first space stays together
            // for ExtractLastName.
            var split = fullName.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
            return split.Length == 0 ? string.Empty : split[0];
        }

        /// <summary>
        /// Returns everything after the first space, so "Ana Maria Silva" gives "Maria Silva". A
        /// single word, or blank input, gives an empty string.
        /// </summary>
        private static string ExtractLastName(string? fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return string.Empty;
            }

            var split = fullName.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
            return split.Length <= 1 ? string.Empty : split[1];
        }

        /// <summary>
        /// Unboxes a DateTime from an untyped value. A boxed DateTime? that holds a value boxes as
        /// a plain DateTime and matches. Null, strings and any other type give null.
        /// </summary>
        private static System.DateTime? GetNullableDate(object? value)
        {
            if (value is System.DateTime dt)
            {
                return dt;
            }

            return null;
        }
    }
}
