/*
 * Builds the stock and sales reports of a WPF reports window. Each loader awaits one
 * IReportService query, shapes the rows and binds them to a grid with a status line, usually
 * LowStockText; part-list rows go through BuildViewWithTotals into a DataView that ends with a
 * summary row. Buttons and the embedded-report router call these loaders. Export and print
 * handlers then read whatever a grid is bound to, writing CSV or PDF through the service or paging
 * it through a System.Drawing PrintDocument. The custom report shares one CancellationTokenSource
 * field with the cancel button, and SetReportRunState drives the progress controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using WorkshopSuite.Services;
using Window = System.Windows.Window;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        /// <summary>
        /// Set by InitializeStockReports; every loader and export calls it, so a call before that
        /// method runs would dereference null.
        /// </summary>
        private IReportService _reportService = null!;
        /// <summary>
        /// Source for the one custom report in flight; replaced on each new run, cancelled by the
        /// cancel button, and compared in the run's finally block to see whether a newer run took
        /// over.
        /// </summary>
        private CancellationTokenSource? _reportCts;
        private bool _reportRunning;

        /// <summary>
        /// The service is stored before InitializeComponent and Loaded is hooked afterwards, so the
        /// service is ready before Loaded can fire and start any report.
        /// </summary>
        private void InitializeStockReports(IReportService reportService)
        {
            _reportService = reportService;
            InitializeComponent();
            Loaded += StockReports_Loaded;
        }

        private void StockReports_Loaded(object sender, RoutedEventArgs e)
        {
            // The default range is the last month up to today, e.g. today 15 March gives 15
            // February to 15 March, so date-based reports can run without the user picking dates.
            EndDatePicker.SelectedDate = DateTime.Today;
            StartDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
            // Starts with the cancel button disabled and the progress bar collapsed.
            SetReportRunState(false);
        }

        // Embedded report click routing. Each row's "View" button carries the report type in CommandParameter.
        private async void ViewEmbedded_Click(object sender, RoutedEventArgs e)
        {
            // If the sender is not a Button or its parameter is not a string, type is null and the
            // default branch shows "Unknown report.".
            var type = (sender as System.Windows.Controls.Button)?.CommandParameter as string;
            switch (type)
            {
                case "LOW_STOCK":         await LoadLowStockAsync(); break;
                case "TOP_SELLERS":       await LoadTopSellersAsync(); break;
                case "DEAD_STOCK":        await LoadDeadStockAsync(); break;
                case "OUT_OF_STOCK":      await LoadOutOfStockAsync(); break;
                case "FULL_INVENTORY":    await LoadFullInventoryAsync(); break;
                // Both inventory entries load the same full inventory report.
                case "INVENTORY_BY_CAT":  await LoadFullInventoryAsync(); break;
                case "CLIENT_HISTORY":    await LoadClientHistoryAsync(); break;
                case "TYRE_SALES":        await LoadTyreSalesAsync(); break;
                case "CUSTOM":            await RunCustomReportAsync(); break;
                default: System.Windows.MessageBox.Show("Unknown report.", Title); break;
            }
        }

        private PrintDocument BuildDataGridPrintDocument(System.Windows.Controls.DataGrid grid, string filePrefix)
        {
            // The grid's Name chooses a fixed column order for the two known grids; any other grid
            // passes null and prints every column. The order only matters when ItemsSource is a
            // DataView, because list sources are printed property by property.
            var names = grid.Name == "FullInventoryGrid"
                ? new[] { "PartNumber", "PartName", "Category", "QuantityOnHand", "MinimumStockLevel", "CostPrice", "TotalValue" }
                : grid.Name == "TyreSalesGrid"
                    ? new[] { "Date", "Payment", "Sold/Installed By", "Installed By", "Invoice", "Client", "Vehicle", "Reg", "Cost", "Total", "Paid" }
                    : null;
            return BuildPrintDocument(grid.ItemsSource, filePrefix, names);
        }

        private PrintDocument BuildPrintDocument(object? itemsSource, string filePrefix, string[]? columnOrder = null)
        {
            // PrintPage runs once per page, and the shared counter next records the first row not
            // yet printed, so each page resumes where the last one stopped.
            var doc = new PrintDocument();
            var next = 0;
            // Resetting on BeginPrint lets the same document be printed again, for example from
            // the preview, starting at row zero.
            doc.BeginPrint += (_, _) => next = 0;
            doc.PrintPage += (_, args) =>
            {
                var graphics = args.Graphics!;
                var bounds = args.MarginBounds;
                float x = bounds.Left, y = bounds.Top;
                // Each line is the default font height plus 6 units of padding.
                var rowHeight = System.Drawing.SystemFonts.DefaultFont.GetHeight(graphics) + 6;

                // Drops null items and any item whose public IsSummary property reads true; items
                // without that property are kept.
                IEnumerable<object?> Real(IEnumerable<object?> items)
                {
                    foreach (var item in items)
                        if (item != null && item.GetType().GetProperty("IsSummary")?.GetValue(item) is not true)
                            yield return item;
                }

                if (itemsSource is DataView view)
                {
                    // Rows come from the underlying table in insertion order, not from the view,
                    // so the view's Sort and any row filter are not applied here.
                    var rows = Real(view.Table?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>()).Cast<DataRow>().ToList();
                    // Only requested names that exist in the table are kept; if none match, or no
                    // order was given, every table column prints in table order.
                    var cols = (columnOrder ?? Array.Empty<string>()).Where(n => view.Table!.Columns.Contains(n)).ToArray();
                    if (cols.Length == 0)
                        cols = view.Table!.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
                    // Columns share the margin width equally with integer division, e.g. 650 units
                    // across 7 columns gives 92 each; Math.Max avoids dividing by zero when the
                    // table has no columns.
                    var colWidth = bounds.Width / Math.Max(cols.Length, 1);

                    // The header row is redrawn at the top of every page.
                    for (var i = 0; i < cols.Length; i++)
                        graphics.DrawString(cols[i], System.Drawing.SystemFonts.DefaultFont, System.Drawing.Brushes.Black,
                            new System.Drawing.RectangleF(x + i * colWidth, y, colWidth, rowHeight));
                    y += rowHeight;

                    for (; next < rows.Count; next++)
                    {
                        // When the next row would cross the bottom margin, the page ends here and
                        // next still points at that row, so the following page starts with it.
                        if (y + rowHeight > bounds.Bottom) { args.HasMorePages = true; return; }
                        var row = rows[next];
                        for (var i = 0; i < cols.Length; i++)
                            graphics.DrawString(row[cols[i]]?.ToString() ?? string.Empty, System.Drawing.SystemFonts.DefaultFont, System.Drawing.Brushes.Black,
                                new System.Drawing.RectangleF(x + i * colWidth, y, colWidth, rowHeight));
                        y += rowHeight;
                    }
                }
                else if (itemsSource is System.Collections.IEnumerable enumerable)
                {
                    // Non-table sources print each item as a block of "Name: value" lines, one
                    // line per public property found by reflection.
                    var items = Real(enumerable.Cast<object?>()).ToList();
                    for (; next < items.Count; next++)
                    {
                        var item = items[next]!;
                        var lines = item.GetType().GetProperties()
                            .Select(p => $"{p.Name}: {p.GetValue(item)?.ToString()}").ToArray();
                        // A block that would not fit moves to a new page, unless the page is still
                        // empty; without the y > Top test, an item taller than a page would ask
                        // for new pages forever, so such an item overruns the margin instead.
                        if (y + lines.Length * rowHeight > bounds.Bottom && y > bounds.Top) { args.HasMorePages = true; return; }
                        foreach (var text in lines)
                        {
                            graphics.DrawString(text, System.Drawing.SystemFonts.DefaultFont, System.Drawing.Brushes.Black,
                                new System.Drawing.RectangleF(x, y, bounds.Width, rowHeight));
                            y += rowHeight;
                        }
                        // A 6-unit gap separates one item's block from the next.
                        y += 6;
                    }
                }
            };
            return doc;
        }

        // Weekly ordering considerations: velocity (30d units sold).
        private void LoadOrderingConsiderations(IEnumerable<dynamic>? lowStockRows)
        {
            // A null argument is treated as an empty list, which gives an empty grid and a count
            // of 0.
            var rows = (lowStockRows ?? Enumerable.Empty<dynamic>()).ToList();
            var total = rows.Count;
            // Rows are dynamic, so UnitsSold and the other members are resolved at run time
            // against each row's real type and fail then if a member is missing. The most-sold
            // rows come first.
            OrderingConsiderationsGrid.ItemsSource = rows
                .OrderByDescending(x => x.UnitsSold)
                .Select(x => new
                {
                    x.PartNumber, x.Description, x.Category,
                    x.QuantityOnHand, x.MinimumStockLevel,
                    x.UnitCost, x.TotalValue,
                    Velocity = string.Format("Sold: {0} units (30d)", (object)x.UnitsSold)
                }).ToList();
            OrderingConsiderationsText.Text = string.Format(
                "{0} item(s) to consider ordering. Velocity = units sold (30 days); DaysCover = quantity on hand / average daily sales (blank if no sales, i.e. no demand).",
                total);
        }

        private async void ExportInventory_Click(object sender, RoutedEventArgs e)
        {
            // Picks the first of the full inventory, KPI and out-of-stock grids whose source is a
            // DataView, and otherwise falls back to the activity grid whatever its source.
            var grid = FullInventoryGrid.ItemsSource is DataView ? FullInventoryGrid : (KpiInventoryGrid.ItemsSource is DataView ? KpiInventoryGrid : (OutOfStockGrid.ItemsSource is DataView ? OutOfStockGrid : ActivityGrid));
            // A null ItemsSource matches neither pattern, so exporting before any report shows the
            // hint rather than calling the service.
            if (grid.ItemsSource is not (DataView or System.Collections.IEnumerable))
            {
                System.Windows.MessageBox.Show("Run a report first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "InventoryReport.csv" };
            // A cancelled dialog returns false or null, and both end the handler without
            // exporting.
            if (dialog.ShowDialog() != true) return;
            try
            {
                await _reportService.ExportCsvAsync(grid.ItemsSource, dialog.FileName);
                System.Windows.MessageBox.Show($"Report exported to {dialog.FileName}", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PrintInventoryExcel_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same grid choice as the CSV export, so preview and export show the same
            // grid.
            var grid = FullInventoryGrid.ItemsSource is DataView ? FullInventoryGrid : (KpiInventoryGrid.ItemsSource is DataView ? KpiInventoryGrid : (OutOfStockGrid.ItemsSource is DataView ? OutOfStockGrid : ActivityGrid));
            if (grid.ItemsSource is not (DataView or System.Collections.IEnumerable))
            {
                System.Windows.MessageBox.Show("Run a report first.", "Print Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The grid's own name is passed, so only FullInventoryGrid gets its fixed column order
            // here. Both using declarations dispose the document and the dialog once the modal
            // preview closes.
            using var document = BuildDataGridPrintDocument(grid, grid.Name);
            using var preview = new PrintPreviewDialog { Document = document, Width = 900, Height = 600 };
            preview.ShowDialog();
        }

        private async void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog dialog;

                // The inventory tab exports its grid through the service, with totals only when
                // the checkbox is ticked; every other tab exports the rich text report document.
                if (InventoryReportTab.IsSelected)
                {
                    if (FullInventoryGrid.ItemsSource is not (DataView or System.Collections.IEnumerable))
                    {
                        System.Windows.MessageBox.Show("Run an inventory report first.", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // The file name carries the day, e.g. InventoryReport_20240315.pdf; the
                    // text-report branch adds the time as well so repeated exports on one day do
                    // not share a name.
                    dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", FileName = $"InventoryReport_{DateTime.Now:yyyyMMdd}.pdf" };
                    if (dialog.ShowDialog() != true) return;
                    await _reportService.ExportDataGridPdfAsync(FullInventoryGrid, dialog.FileName, "Inventory Report", IncludeTotalsCheckBox.IsChecked == true);
                }
                else
                {
                    // An empty FlowDocument means no text report has been produced yet.
                    if (ReportText.Document.Blocks.Count == 0)
                    {
                        System.Windows.MessageBox.Show("Run a report first.", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", FileName = $"Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf" };
                    if (dialog.ShowDialog() != true) return;
                    await _reportService.ExportPdfAsync(ReportText.Document, dialog.FileName);
                }

                System.Windows.MessageBox.Show("PDF generated. A print dialog should open.", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void LowStock_Click(object sender, RoutedEventArgs e)
            => await LoadLowStockAsync();

        private async Task LoadLowStockAsync()
        {
            // Text that does not parse as an int falls back to a threshold of 5.
            var threshold = int.TryParse(LowStockThresholdBox.Text, out var parsed) ? parsed : 5;
            var rows = await _reportService.GetLowStockReportAsync(threshold);
            var view = BuildViewWithTotals(rows, [
                ("PartNumber", "Total"),
                ("QuantityOnHand", "Sum")
            ]);
            LowStockGrid.ItemsSource = view;
            // The stock sum skips the summary row by testing IsSummary, so the grid's Sum row is
            // not counted twice.
            LowStockText.Text = $"Low-stock items: {rows.Count()} (threshold: {threshold}), stock sum: {view.Table?.Rows.Cast<DataRow>().Where(r => r["IsSummary"] is false).Sum(r => Convert.ToInt32(r["QuantityOnHand"]))}";
        }
        private async void Restock_Click(object sender, RoutedEventArgs e)
            => await LoadRestockAsync();

        private async Task LoadRestockAsync()
        {
            // Restock rows go through the same part table as inventory, so only requested columns
            // that exist in that table get a total and the others are skipped.
            var needed = await _reportService.GetRestockReportAsync();
            var view = BuildViewWithTotals(needed, [
                ("PartNumber", "Total"),
                ("Quantity", "Sum"),
                ("UnitCost", "Sum"),
                ("LineTotalCost", "Sum"),
                ("VatAmount", "Sum"),
                ("TotalIncVat", "Sum")
            ]);
            RestockGrid.ItemsSource = view;
            LowStockText.Text = $"Items needing restock: {needed.Count()} (suggested order, min level x2, net of pending requests)";
        }

        private async Task LoadTopSellersAsync()
        {
            // Returns early, after TryGetDateRange has already shown a message, when the dates are
            // missing or reversed.
            if (!TryGetDateRange(out var start, out var end)) return;
            var rows = await _reportService.GetTopSellingPartsAsync(start.Value, end.Value);
            // The rows are materialised once because they are bound, summed and counted several
            // times below.
            var rowList = rows.ToList();
            var view = BuildViewWithTotals(rowList, [
                ("PartNumber", "Total"),
                ("Count", "Sum"),
                ("TotalIncVat", "Sum")
            ]);
            TopSellersGrid.ItemsSource = view;
            // The status line sums QtySold, TimesOrdered and TotalIncVat straight from the row
            // list rather than from the grid's summary row.
            LowStockText.Text = $"Top selling parts: {rowList.Count} from {start:d} to {end:d} ({rowList.Sum(r => r.QtySold)} parts over {rowList.Sum(r => r.TimesOrdered)} times ordered, total INC VAT: {rowList.Sum(r => r.TotalIncVat):C})";
        }

        private async Task LoadDeadStockAsync()
        {
            if (!TryGetDateRange(out var start, out var end)) return;
            var rows = await _reportService.GetDeadStockReportAsync(start.Value, end.Value);
            var rowList = rows.ToList();
            // Dead stock is bound as a plain list, so it gets no summary row.
            DeadStockGrid.ItemsSource = rowList;
            LowStockText.Text = $"Dead stock flagged: {rowList.Count} items from {start:d} to {end:d} (in stock, no usage)";
        }

        private async Task LoadFullInventoryAsync()
        {
            var rows = await _reportService.GetFullInventoryReportAsync();
            var view = BuildViewWithTotals(rows, [
                ("PartNumber", "Total"),
                ("QuantityOnHand", "Sum"),
                ("CostPrice", "Sum"),
                ("TotalValue", "Sum")
            ]);
            FullInventoryGrid.ItemsSource = view;
            // The value total also excludes the summary row; each TotalValue was computed as
            // QuantityOnHand times CostPrice when the table was built.
            LowStockText.Text = $"Parts in stock: {rows.Count()}, total stock value: {view.Table?.Rows.Cast<DataRow>().Where(r => r["IsSummary"] is false).Sum(r => Convert.ToDecimal(r["TotalValue"])):C}";
        }

        /// <summary>Appends a bottom summary row with Total/Sum summaries to a parts grid DataView so exports include totals.</summary>
        private static DataView BuildViewWithTotals(IEnumerable<WorkshopSuite.Models.InventoryPartSummaryDto> rows, (string Name, string Summary)[]? customColumns = null)
        {
            // With no column list, the default totals the inventory columns: a "Total" label under
            // PartNumber and sums of quantity, cost price and value.
            customColumns ??= [
                ("PartNumber", "Total"),
                ("QuantityOnHand", "Sum"),
                ("CostPrice", "Sum"),
                ("TotalValue", "Sum")
            ];

            var table = new DataTable();
            // IsSummary tells detail rows from the one summary row; sorting and the status-line
            // sums rely on it.
            table.Columns.Add("IsSummary", typeof(bool));
            table.Columns.Add("PartNumber", typeof(string));
            table.Columns.Add("PartName", typeof(string));
            table.Columns.Add("Category", typeof(string));
            table.Columns.Add("QuantityOnHand", typeof(int));
            table.Columns.Add("MinimumStockLevel", typeof(int));
            table.Columns.Add("CostPrice", typeof(decimal));
            table.Columns.Add("TotalValue", typeof(decimal));

            foreach (var x in rows)
            {
                // TotalValue is derived here, e.g. 4 on hand at 12.50 gives 50.00; Category is
                // stored as its string form.
                table.Rows.Add(false, x.PartNumber, x.PartName, x.Category.ToString(), x.QuantityOnHand, x.MinimumStockLevel, x.CostPrice, x.QuantityOnHand * x.CostPrice);
            }

            var summary = table.NewRow();
            summary["IsSummary"] = true;
            foreach (var (name, kind) in customColumns)
            {
                // Names that are not table columns are skipped without error, and a "Total"
                // request only applies to string columns.
                if (!table.Columns.Contains(name)) continue;
                if (kind == "Total" && table.Columns[name]!.DataType == typeof(string))
                    summary[name] = "Total";
                else if (kind == "Sum")
                    summary[name] = table.Compute($"Sum([{name}])", "IsSummary = false");
            }
            table.Rows.Add(summary);

            var view = table.DefaultView;
            // False sorts before true, so the summary row always stays last in the view, even if
            // rows are added later.
            view.Sort = "IsSummary ASC";
            return view;
        }

        private async void TopSellers_Click(object sender, RoutedEventArgs e)
            => await LoadTopSellersAsync();

        private async void DeadStock_Click(object sender, RoutedEventArgs e)
            => await LoadDeadStockAsync();

        private async void FullInventory_Click(object sender, RoutedEventArgs e)
            => await LoadFullInventoryAsync();

        /// <summary>
        /// Both outputs are nullable, but callers read .Value only after this returns true, when
        /// both are set. Equal dates pass, giving a one-day range.
        /// </summary>
        private bool TryGetDateRange(out DateTime? start, out DateTime? end)
        {
            start = StartDatePicker.SelectedDate;
            end = EndDatePicker.SelectedDate;
            if (start == null || end == null)
            {
                System.Windows.MessageBox.Show("Please select both Start Date and End Date for this report.", "Date Range", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (start > end)
            {
                System.Windows.MessageBox.Show("Start Date must be before or equal to End Date.", "Date Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private void PrintTyreSalesExcel_Click(object sender, RoutedEventArgs e)
        {
            // HasItems reflects the bound rows, so an empty tyre report blocks printing as well as
            // a report that was never run.
            if (!TyreSalesGrid.HasItems)
            {
                System.Windows.MessageBox.Show("Run the report first.", "Print Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // TyreSalesGrid is bound to a list, so printing takes the property-by-property branch
            // of BuildPrintDocument.
            using var document = BuildDataGridPrintDocument(TyreSalesGrid, "TyreSalesBook");
            using var preview = new PrintPreviewDialog { Document = document, Width = 950, Height = 620 };
            preview.ShowDialog();
        }

        private async void PrintTyreSalesPdf_Click(object sender, RoutedEventArgs e)
        {
            if (!TyreSalesGrid.HasItems)
            {
                System.Windows.MessageBox.Show("Run the report first.", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new SaveFileDialog { Filter = "PDF files (*.pdf)|*.pdf", FileName = $"TyreSalesBook_{DateTime.Now:yyyyMMdd}.pdf" };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // No success message follows, unlike the other PDF export; only failures are
                // reported.
                await _reportService.ExportDataGridPdfAsync(TyreSalesGrid, dialog.FileName, "Tyre Sales Book");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadOutOfStockAsync()
        {
            var rows = await _reportService.GetFullInventoryReportAsync();
            // Zero and negative quantities both count as out of stock.
            var rowList = rows.Where(x => x.QuantityOnHand <= 0).ToList();
            OutOfStockGrid.ItemsSource = rowList;
            LowStockText.Text = $"Out of stock items: {rowList.Count}";
        }

        private async Task LoadDashboardKpisAsync()
        {
            var rows = (await _reportService.GetFullInventoryReportAsync()).ToList();
            // The total value is summed from the raw decimals before the per-row values are turned
            // into currency strings.
            var value = rows.Sum(x => x.QuantityOnHand * x.CostPrice);
            KpiInventoryGrid.ItemsSource = rows.Select(x => new
            {
                x.PartNumber, x.PartName, Category = x.Category.ToString(),
                x.QuantityOnHand, x.MinimumStockLevel,
                CostPrice = x.CostPrice.ToString("C"),
                Value = (x.QuantityOnHand * x.CostPrice).ToString("C"),
                Margin = x.CostPrice > 0 ? $"Margin: {(x.SellingPrice - x.CostPrice) / x.CostPrice * 100:F1}%" : "Margin: N/A"
            }).ToList();
            KpiInventoryText.Text = $"Parts: {rows.Count}, value: {value:C}";
        }

        private async Task LoadActivityReportAsync()
        {
            if (!TryGetDateRange(out var start, out var end)) return;
            var rows = (await _reportService.GetStockActivityReportAsync(start.Value, end.Value)).ToList();
            // Only Sale rows are summed; the grid and the day series below use every row.
            var soldInclVat = rows.Where(x => x.Type == NorveVo.Core.Models.TransactionType.Sale).Sum(x => x.TotalValue);
            ActivityGrid.ItemsSource = rows;
            StatementSeriesPanel.Visibility = Visibility.Visible;
            // The daily series fills every day of the range, including days with no movement.
            StatementSeries.ItemsSource = BuildStockMovementSeries(rows, start.Value, end.Value);
            ActivityText.Text = $"Quantity sold by value from {start:d} to {end:d} - Net stock value change: {soldInclVat:C}";
        }

        private async Task LoadMovementReportAsync()
        {
            if (!TryGetDateRange(out var start, out var end)) return;

            var rows = await _reportService.GetStockActivityReportAsync(start.Value, end.Value);
            // series.Count equals the number of days in the range inclusive, e.g. 1 to 7 March
            // gives 7, which the summary text reports as the period length.
            var series = BuildStockMovementSeries(rows, start.Value, end.Value);
            TopProductsGrid.ItemsSource = rows;
            StatementSeriesPanel.Visibility = Visibility.Visible;
            StatementSeries.ItemsSource = series;

            var totalSoldexVat = rows.Where(r => r.Type == NorveVo.Core.Models.TransactionType.Sale).Sum(r => r.TotalValue);
            MovementSummaryText.Text = $"Sold: {totalSoldexVat:C} ex VAT over {series.Count} day(s) ({start:d} - {end:d})";
            TopProductsText.Text = "Selected period stock adjustments: IN and SALE transactions, net value change (sold INC VAT)";
        }

        private async Task LoadClientHistoryAsync()
        {
            if (!TryGetDateRange(out var start, out var end)) return;

            var all = (await _reportService.GetClientSpendReportAsync(start.Value, end.Value)).ToList();
            // Clients are listed by spend, highest first, so FirstOrDefault below is the top
            // client, or "none" when the list is empty.
            var ordered = all.OrderByDescending(x => x.TotalValue).ToList();
            var soldInclVat = ordered.Sum(r => r.TotalValue);

            TopProductsGrid.ItemsSource = ordered;
            // The daily series does not apply to client totals, so its panel is hidden.
            StatementSeriesPanel.Visibility = Visibility.Collapsed;
            TopProductsText.Text = $"Client Income ({start:d} - {end:d}) : {ordered.Count} clients, total income: {soldInclVat:C}, top client: {ordered.FirstOrDefault()?.ClientName ?? "none"}";
            MovementSummaryText.Text = "This period's income: Sales and Income 15 by client";
        }

        private async Task LoadOrderingConsiderationsAsync()
        {
            var allInventory = (await _reportService.GetFullInventoryReportAsync()).ToList();
            // Rows with zero or negative stock are passed on as the candidates to consider
            // ordering.
            var lowStockRows = allInventory.Where(x => x.QuantityOnHand <= 0).ToList();
            LoadOrderingConsiderations(lowStockRows);
        }

        private async Task LoadTyreSalesAsync()
        {
            if (!TryGetDateRange(out var start, out var end)) return;
            var rows = await _reportService.GetTyreSalesReportAsync(start.Value, end.Value);
            var rowList = rows.ToList();
            TyreSalesGrid.ItemsSource = rowList;
            // The status total sums TyreSalePrice for every row in the range.
            LowStockText.Text = $"Tyre sales: {rowList.Count} rows ({start:d} - {end:d}), ex VAT: {rowList.Sum(r => r.TyreSalePrice):C}";
        }

        /// <summary>One point per day of the range: that day's moved quantity and value.</summary>
        private List<StockMovementPoint> BuildStockMovementSeries(IEnumerable<WorkshopSuite.Services.Reports.StockActivityRow> rows, DateTime start, DateTime end)
        {
            // Rows are grouped by calendar day, ignoring the time of day, and each day's quantity
            // and value are summed.
            var byDay = rows.GroupBy(r => r.TransactionDate.Date).ToDictionary(g => g.Key, g => (Quantity: g.Sum(r => r.Quantity), Value: g.Sum(r => r.TotalValue)));
            var points = new List<StockMovementPoint>();
            for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
            {
                // A day with no rows gets the default tuple, so it becomes a point with 0 quantity
                // and 0 value, e.g. a range of 1 to 3 March with sales only on the 2nd gives (0,
                // 0), (q, v), (0, 0).
                var (quantity, value) = byDay.GetValueOrDefault(day);
                points.Add(new StockMovementPoint(day, quantity, value));
            }

            return points;
        }

        /// <summary>
        /// One point of the daily movement series bound to StatementSeries.
        /// </summary>
        public sealed record StockMovementPoint(DateTime Date, int Quantity, decimal Value);

        private void CancelReport_Click(object sender, RoutedEventArgs e)
        {
            // The source is not disposed or cleared here; the next custom run does that before it
            // creates its own.
            if (_reportCts != null)
            {
                _reportCts.Cancel();
                LowStockText.Text = "Cancellation requested...";
            }
        }

        private void SetReportRunState(bool running)
        {
            // The progress bar is indeterminate because a custom run reports no progress.
            _reportRunning = running;
            CancelReportButton.IsEnabled = running;
            ReportProgressBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            ReportProgressBar.IsIndeterminate = running;
        }

        private async Task RunCustomReportAsync()
        {
            // The custom report checks dates itself rather than calling TryGetDateRange, so it can
            // also write the reason into the status line.
            if (StartDatePicker.SelectedDate == null || EndDatePicker.SelectedDate == null)
            {
                LowStockText.Text = "Choose a valid start and end date first.";
                System.Windows.MessageBox.Show("Choose a valid start and end date first.", "Missing Date Range", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (StartDatePicker.SelectedDate > EndDatePicker.SelectedDate)
            {
                LowStockText.Text = "Start Date must be before or equal to End Date.";
                System.Windows.MessageBox.Show("Start Date must be before or equal to End Date.", "Invalid Date Range", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any earlier run is cancelled and its source disposed before the new one is created,
            // so at most one custom report keeps a live token.
            _reportCts?.Cancel();
            _reportCts?.Dispose();
            // The local copy keeps a reference to this run's source, so the finally block can tell
            // whether a newer run has replaced the field.
            var reportCts = _reportCts = new CancellationTokenSource();
            SetReportRunState(true);
            LowStockText.Text = "Running report (500k rows max)...";

            try
            {
                await _reportService.GetCustomReportAsync(StartDatePicker.SelectedDate.Value, EndDatePicker.SelectedDate.Value, _reportCts.Token);
                LowStockText.Text = "Report finished.";
            }
            catch (OperationCanceledException)
            {
                LowStockText.Text = "Report cancelled.";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                LowStockText.Text = $"Report failed: {ex.Message}";
                System.Windows.MessageBox.Show($"Report failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (_reportCts == reportCts) // a newer run that cancelled this one is still running
                    SetReportRunState(false);
            }
        }
    }
}
