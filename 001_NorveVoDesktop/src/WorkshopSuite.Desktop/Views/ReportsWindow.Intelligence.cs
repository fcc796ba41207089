/*
 * Fills the reports window's intelligence tabs and exports two of its grids to Excel and PDF. When
 * the window loads it refreshes the selected tab and then each later tab in turn; after that, a
 * tab change, the Refresh button or a tab's own button reloads the report for that tab. Each
 * refresh awaits a query on the Data services, or on a new WorkshopDbContext for at-risk
 * customers, binds the rows to a grid, often as anonymous projections, and writes a status line.
 * The exports take no fresh data: they read back the bound grid's ItemsSource as dynamic rows, ask
 * for a path, and write the file with ClosedXML or QuestPDF. The financial date pickers are shared
 * between the financial refresh and the Workshop Parts Billed exports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using NorveVo.Core.Data;
using WorkshopSuite.Models;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class ReportsWindow : Window
    {
        // QuestPDF 2025 License Setup
        static ReportsWindow()
        {
            // A static constructor runs before the type is first used, so the QuestPDF license
            // type is set before any Document.Create call in the PDF exports below.
            QuestPDF.Settings.License = LicenseType.Community;
        }
        private void InitializeIntelligenceTabs()
        {
            // Builds the XAML-defined controls; every control field used in this class, including
            // CmbUsageRange on the next line, is only available after this call.
            InitializeComponent();
            // RefreshUsageAsync reads its day count from the text of the selected item, so this
            // index sets the range the usage tab first shows.
            CmbUsageRange.SelectedIndex = 1; // Default 30 days
            // The loads run one after another. RefreshAsync loads whichever tab is selected, and
            // the fixed list that follows loads tabs 2 to 7, so the financial and usage tabs load
            // here only when one of them is selected. The first exception stops the remaining
            // loads and shows one dialog. The customer and vehicle refreshes catch their own
            // errors, so they never reach this catch.
            Loaded += async (_, __) =>
            {
                try
                {
                    await RefreshAsync();
                    await RefreshVinReportAsync();
                    await RefreshLocationsAsync();
                    await RefreshTransfersAsync();
                    await RefreshCountAuditAsync();
                    await RefreshCustomerIntelligenceAsync();
                    await RefreshVehicleIntelligenceAsync();
                }
                catch (Exception ex)
                {
                    UiDialog.ShowError(GetOwner(), "Error loading reports.", ex);
                }
            };
        }
        
        /// <summary>
        /// An async void handler; RefreshAsync catches its own exceptions, so none reach the
        /// dispatcher from here.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
        
        /// <summary>
        /// Chooses the refresh from the selected tab index, so the case numbers must follow the tab
        /// order in the XAML; any other index, including -1 when nothing is selected, loads
        /// nothing.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                switch (TabReports.SelectedIndex)
                {
                    case 0:
                        await RefreshFinancialAsync();
                        break;
                    case 1:
                        await RefreshUsageAsync();
                        break;
                    case 2:
                        await RefreshVinReportAsync();
                        break;
                    case 3:
                        await RefreshLocationsAsync();
                        break;
                    case 4:
                        await RefreshTransfersAsync();
                        break;
                    case 5:
                        await RefreshCountAuditAsync();
                        break;
                    case 6:
                        await RefreshCustomerIntelligenceAsync();
                        break;
                    case 7:
                        await RefreshVehicleIntelligenceAsync();
                        break;
                }
            }
            catch (Exception ex)
            {
                UiDialog.ShowError(GetOwner(), "Error loading reports.", ex);
            }
        }
        
        /// <summary>
        /// The report's ShowAll flag decides whether cost and gross figures are shown or blanked in
        /// this tab's grids and totals.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshFinancialAsync()
        {
            TxtStatus.Text = "Loading financial data...";
            var from = DpFinFrom.SelectedDate;
            var to = DpFinTo.SelectedDate;
            
            var report = await Data.Reports.GetFinancialReportAsync(from, to);
            
            // Load parts sold (outside the ShowAll toggle - always show this)
            var fromDate = from ?? DateTime.Today.AddDays(-30);
            var toDate = to ?? DateTime.Today;
            // The parts-sold query gets the range with fallbacks filled in: an empty From means 30
            // days before today and an empty To means today. GetFinancialReportAsync above
            // received the raw nullable picker values.
            var soldParts = await Data.Inventory.GetPartsSoldAsync(fromDate, toDate);
            
            // Gross and GrossPct are set to 0 when ShowAll is false. The Workshop Parts Billed
            // exports read this same projection, so they also get zeros in those columns.
            GridPartsSold.ItemsSource = soldParts.Select(p => new
            {
                p.Date,
                p.Part,
                p.Sku,
                p.Unit,
                p.Qty,
                p.WS,
                p.WSPct,
                p.BF,
                p.BFPct,
                Gross = report.ShowAll ? p.Gross : 0,
                GrossPct = report.ShowAll ? p.GrossPct : 0,
                p.Type
            });
            
            // Load external part transfers with pricing
            var transfers = await Data.Inventory.GetTransfersAsync();
            // Only transfers of type "OUT" are kept, and the per-unit amounts become line totals:
            // a Wholesale of 12.50 with QtyCharged 4 is shown as 50.00.
            GridExtTransfers.ItemsSource = transfers.Where(t => t.Type == "OUT").Select(t => new
            {
                t.Date,
                t.CaseNumber,
                t.Part,
                t.QtyCharged,
                Wholesale = t.Wholesale * t.QtyCharged,
                BelowFloor = t.BelowFloor * t.QtyCharged,
                Gross = t.Gross * t.QtyCharged,
                Note = "External part (not in stock)"
            });
            
            // With ShowAll, the report rows are bound unchanged, so the cost and gross members are
            // there for the two columns made visible here.
            if (report.ShowAll)
            {
                CostColumn.Visibility = Visibility.Visible;
                GrossColumn.Visibility = Visibility.Visible;
                GridPartsRev.ItemsSource = report.PartsRev;
                GridLaborRev.ItemsSource = report.LaborRev;
                GridLaborParams.ItemsSource = report.LaborParams;
                
                TxtTotalCost.Text = report.TotalCost.ToString("C");
                TxtGrossProfit.Text = report.GrossProfit.ToString("C");
                TxtGrossPct.Text = FormatPercent(report.GrossPct);
            }
            else
            {
                CostColumn.Visibility = Visibility.Collapsed;
                GrossColumn.Visibility = Visibility.Collapsed;
                
                // The projection drops the cost and gross members, so the bound rows carry none of
                // those values even though the grid still shows the remaining columns.
                var partsRevFiltered = report.PartsRev.Select(r => new {
                    r.PartType, r.InvoiceNum, r.Customer, r.Insurance, r.Tech,
                    r.Items, r.PartsOnly, r.FeesOnly, r.Others, r.Total
                }).ToList();
                
                var laborRevFiltered = report.LaborRev.Select(r => new {
                    r.InvoiceNum, r.Insurance, r.Hours, r.Amount, r.Date, r.Customer
                }).ToList();
                
                var laborParamsFiltered = report.LaborParams.Select(r => new {
                    r.TechNum, r.TechName, r.ClockedInMinutes, r.TagTimeMinutes,
                    r.ProductiveHours, r.InvoiceHours, r.TotalHours, r.Variance,
                    r.Efficiency, r.RevenueAmount, r.InvoicesCount, r.JobsCount
                }).ToList();
                
                GridPartsRev.ItemsSource = partsRevFiltered;
                GridLaborRev.ItemsSource = laborRevFiltered;
                GridLaborParams.ItemsSource = laborParamsFiltered;
                
                // A dash takes the place of each hidden total instead of a zero amount.
                TxtTotalCost.Text = "-";
                TxtGrossProfit.Text = "-";
                TxtGrossPct.Text = "-";
            }
            
            TxtStatus.Text = $"Financial report loaded.";
        }

        private async System.Threading.Tasks.Task RefreshUsageAsync()
        {
            TxtStatus.Text = "Loading parts usage...";
            var days = 30;
            // The item text is stripped to its number: "Last 90 Days" becomes "90". If nothing is
            // selected, the item is not a ComboBoxItem, or the text does not parse, days stays at
            // 30.
            if (CmbUsageRange.SelectedItem is ComboBoxItem item && int.TryParse(item.Content.ToString()?.Replace("Last ", "").Replace(" Days", ""), out int d)) days = d;

            var usage = await Data.Reports.GetUsageReportAsync(days);
            GridUsage.ItemsSource = usage;
            TxtStatus.Text = $"Showing usage for last {days} days.";
        }

        private async void BtnRefreshUsage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await RefreshUsageAsync();
            }
            catch (Exception ex)
            {
                UiDialog.ShowError(GetOwner(), "Error loading reports.", ex);
            }
        }

        private async System.Threading.Tasks.Task RefreshVinReportAsync()
        {
            TxtVinStatus.Text = "Loading VIN report...";
            var report = await Data.Reports.GetVinReportAsync();
            GridVin.ItemsSource = report;
            // Count is read from the list the service returned, so the status counts the rows that
            // were bound.
            TxtVinStatus.Text = $"Loaded {report.Count} VIN movement rows.";
        }

        private async System.Threading.Tasks.Task RefreshLocationsAsync()
        {
            TxtLocStatus.Text = "Loading locations report...";
            // The trimmed search text goes to the service as is. It is null only if Text is null;
            // an empty box sends an empty string.
            var q = TxtLocSearch.Text?.Trim();
            var list = await Data.Inventory.GetLocationsReportAsync(q);
            GridLoc.ItemsSource = list;
            TxtLocStatus.Text = $"Loaded {list.Count} location rows.";
        }

        private async System.Threading.Tasks.Task RefreshTransfersAsync()
        {
            TxtTransferStatus.Text = "Loading reconciliation transfers...";
            var q = TxtTransferSearch.Text?.Trim();
            // Filtering runs in memory over every transfer, of both IN and OUT types, unlike the
            // OUT-only financial grid. The case number and part are joined with a space and
            // searched without regard to case, so "brake" matches the row "C123 Brake Pad". An
            // empty or null query keeps all rows.
            var list = (await Data.Inventory.GetTransfersAsync())
                .Where(t => string.IsNullOrEmpty(q) || $"{t.CaseNumber} {t.Part}".Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            GridTransfers.ItemsSource = list;
            TxtTransferStatus.Text = $"Loaded {list.Count} transfer rows.";
        }

        private async System.Threading.Tasks.Task RefreshCountAuditAsync()
        {
            TxtCountAuditStatus.Text = "Loading count audit report...";
            var report = await Data.CountAudit.GetCountAuditReportAsync();
            
            // Summary stats
            TxtAuditTotalRecords.Text = report.TotalRecords.ToString();
            TxtAuditTotalIn.Text = report.TotalIn.ToString();
            TxtAuditTotalOut.Text = report.TotalOut.ToString();
            TxtAuditManualEdits.Text = report.ManualEdits.ToString();
            TxtAuditZeroPrice.Text = report.ZeroPriceAdjustments.ToString();
            TxtAuditLargeDiff.Text = report.LargeDiscrepancies.ToString();
            
            // Flagged items - user/source issues
            var flagged = report.UserBreakdown
                .Where(u => u.NeedsReview > 0 || u.ManualPct > 20)
                .ToList();
            // A user or source is flagged when any of its records needs review or when its
            // ManualPct is above 20.
            GridAuditFlagged.ItemsSource = flagged;
            
            // Detailed list
            GridAuditDetails.ItemsSource = report.RecentIssues;
            
            // NeedsAttention comes from the service report; this window does not derive it from
            // the grids.
            TxtCountAuditStatus.Text = $"Loaded {report.TotalRecords} reconciliation records. {report.NeedsAttention} need attention.";
        }

        private async void BtnRefreshCountAudit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await RefreshCountAuditAsync();
            }
            catch (Exception ex)
            {
                UiDialog.ShowError(GetOwner(), "Error loading reports.", ex);
            }
        }

        /// <summary>
        /// The task is discarded without being awaited. RefreshAsync catches its own exceptions, so
        /// nothing escapes unobserved.
        /// </summary>
        private void Tabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _ = RefreshAsync();
        }

        /// <summary>
        /// Each export button passes its method to RunExport, which turns a thrown exception into
        /// an error dialog.
        /// </summary>
        private void BtnExportWorkshopSoldExcel_Click(object sender, RoutedEventArgs e)
            => RunExport(ExportWorkshopSoldExcel);

        private void BtnExportWorkshopSoldPdf_Click(object sender, RoutedEventArgs e)
            => RunExport(ExportWorkshopSoldPdf);

        private void BtnExportTransfersExcel_Click(object sender, RoutedEventArgs e)
            => RunExport(ExportTransfersExcel);

        private void BtnExportTransfersPdf_Click(object sender, RoutedEventArgs e)
            => RunExport(ExportTransfersPdf);

        /// <summary>Runs an export, telling the user when its file cannot be written (e.g. open in another program).</summary>
        private void RunExport(Action export)
        {
            try
            {
                // Anything thrown while the export runs, including while writing the chosen file,
                // ends the export and shows the dialog. A cancelled save dialog returns normally
                // and shows nothing.
                export();
            }
            catch (Exception ex)
            {
                UiDialog.ShowError(GetOwner(), "Export failed.", ex);
            }
        }



        private void BtnExportMisalignedExcel_Click(object sender, RoutedEventArgs e)
        {
            // A null ItemsSource means this grid was never filled by a report.
            if (GridMisaligned.ItemsSource == null) MessageBox.Show("Generate the report first.", "Export");
            else MessageBox.Show("TODO: Export Misaligned to Excel", "Export");
        }

        private void BtnExportStaleExcel_Click(object sender, RoutedEventArgs e)
        {
            if (GridStale.ItemsSource == null) MessageBox.Show("Generate the report first.", "Export");
            else MessageBox.Show("TODO: Export Stale to Excel", "Export");
        }


        /// <summary>
        /// Exports the rows bound to GridPartsSold by RefreshFinancialAsync, so the export matches
        /// the last financial refresh, zeroed gross values included. Nothing is queried again.
        /// </summary>
        private void ExportWorkshopSoldExcel()
        {
            var items = GridPartsSold.ItemsSource as IEnumerable<dynamic>;
            // The anonymous rows are reference types, so the projection casts to
            // IEnumerable<dynamic>. Any() and the later foreach each enumerate the deferred Select
            // again.
            if (items == null || !items.Any())
            {
                MessageBox.Show("Generate the Financial report first.", "Workshop Parts Billed");
                return;
            }

            // The default file name carries the current date and time to the minute, so exports
            // made in different minutes do not collide.
            var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"WorkshopPartsBilled_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };

            // Any result other than OK, such as Cancel, leaves without creating a file.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            // Rows 1 to 3 hold the title and range, row 4 stays blank, row 5 holds the headers,
            // and data starts at row 6.
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Workshop Parts Billed");
            var row = 1;

            ws.Cell(1, 1).Value = "Report Title";
            ws.Cell(1, 2).Value = "Workshop Parts Billed";

            var from = DpFinFrom.SelectedDate;
            var to = DpFinTo.SelectedDate;
            ws.Cell(2, 1).Value = "Range From";
            // The range cells show the picker values, so they stay blank when a picker is empty,
            // even though the data used the 30-day or today fallback.
            ws.Cell(2, 2).Value = from?.ToString("yyyy-MM-dd") ?? "";
            ws.Cell(3, 1).Value = "Range To";
            ws.Cell(3, 2).Value = to?.ToString("yyyy-MM-dd") ?? "";

            row = 5;
            ws.Cell(row, 1).Value = "Date";
            ws.Cell(row, 2).Value = "Part";
            ws.Cell(row, 3).Value = "SKU";
            ws.Cell(row, 4).Value = "Unit Price";
            ws.Cell(row, 5).Value = "Workshop Price";
            ws.Cell(row, 6).Value = "WS %";
            ws.Cell(row, 7).Value = "Below Factory";
            ws.Cell(row, 8).Value = "Below Factory %";
            ws.Cell(row, 9).Value = "Gross";
            ws.Cell(row, 10).Value = "Gross %";
            ws.Cell(row, 11).Value = "Type";

            // Members are bound at run time through dynamic. A member name that the row does not
            // have throws here, and RunExport reports it. Qty is not written to the sheet.
            foreach (var item in items)
            {
                row++;
                ws.Cell(row, 1).Value = item.Date?.ToString("yyyy-MM-dd") ?? "";
                ws.Cell(row, 2).Value = item.Part ?? "";
                ws.Cell(row, 3).Value = item.Sku ?? "";
                ws.Cell(row, 4).Value = item.Unit ?? "";
                ws.Cell(row, 5).Value = item.WS ?? "";
                ws.Cell(row, 6).Value = item.WSPct ?? "";
                ws.Cell(row, 7).Value = item.BF ?? "";
                ws.Cell(row, 8).Value = item.BFPct ?? "";
                ws.Cell(row, 9).Value = item.Gross ?? "";
                ws.Cell(row, 10).Value = item.GrossPct ?? "";
                ws.Cell(row, 11).Value = item.Type ?? "";
            }

            // Widths are fitted after all rows are written, so the longest value in each column
            // decides its width.
            ws.Columns().AdjustToContents();
            // Saving over a file that is locked by another program throws, and RunExport shows the
            // failure.
            wb.SaveAs(dlg.FileName);
            MessageBox.Show("Excel exported.", "Workshop Parts Billed");
        }

        /// <summary>
        /// Builds a one-page-style A4 PDF from the same GridPartsSold rows, with summary totals
        /// above a table of eleven columns. QuestPDF moves the table onto further pages as needed.
        /// </summary>
        private void ExportWorkshopSoldPdf()
        {
            var items = GridPartsSold.ItemsSource as IEnumerable<dynamic>;
            if (items == null || !items.Any())
            {
                MessageBox.Show("Generate the Financial report first.", "Workshop Parts Billed");
                return;
            }

            var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"WorkshopPartsBilled_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var dailyRevenue = LoadDailyRevenueSafe();
            var from = DpFinFrom.SelectedDate;
            var to = DpFinTo.SelectedDate;

            // The content lambdas describe the layout; QuestPDF runs them when GeneratePdf is
            // called below.
            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontSize(8));

                    page.Content().Column(col =>
                    {
                        col.Item().AlignCenter().Text("Workshop Parts Billed (Consumed in Billing)").FontSize(16).Bold();
                        col.Item().AlignCenter().Text($"Range: {from?.ToString("yyyy-MM-dd") ?? "?"} to {to?.ToString("yyyy-MM-dd") ?? "?"}");
                        col.Item().Height(10);

                        // These sums are computed while the layout is built, so they reflect the
                        // rows in the grid at export time.
                        var total = 0m;
                        var wsSum = 0m;
                        var factSum = 0m;
                        var partsQty = 0m;
                        var feesQty = 0m;

                        foreach (var item in items)
                        {
                            // Gross is parsed from its text, and a value that does not parse
                            // counts as 0. When ShowAll is false every Gross is 0, so Revenue
                            // prints $0.00.
                            var gross = decimal.TryParse(item.Gross?.ToString(), out decimal g) ? g : 0;
                            total += gross;
                            
                            // The explicit cast converts Qty at run time; a null Qty throws and
                            // ends the export.
                            var qty = (decimal)item.Qty;
                            
                            var wsPrice = decimal.TryParse(item.WS?.ToString(), out decimal ws) ? ws : 0;
                            wsSum += wsPrice;
                            
                            var factoryPrice = decimal.TryParse(item.BF?.ToString(), out decimal bf) ? bf : 0;
                            factSum += factoryPrice;
                            
                            var type = item.Type?.ToString() ?? "";
                            // Rows of type "Parts" add to the parts quantity, and "Hazard Fee" or
                            // "Shop Fee" rows add to the fees. Rows of any other type are counted
                            // in neither, though they still count toward Total Items.
                            if (type == "Parts") partsQty += qty;
                            else if (type == "Hazard Fee" || type == "Shop Fee") feesQty += qty;
                        }

                        // items.Count() enumerates the rows once more.
                        col.Item().PaddingBottom(10).Text($"Total Items: {items.Count()} | Revenue: ${total:N2} | Parts Qty: {partsQty} | Fees: {feesQty}").FontSize(9).Bold();
                        col.Item().PaddingBottom(10).Text($"Pricing: Unit Price | Workshop ${wsSum:N2} | Factory Below ${factSum:N2}").FontSize(9).Bold();

                        col.Item().Table(table =>
                        {
                            // Eleven relative widths, one for each header and each cell written
                            // per row. Space is shared in proportion, so Part gets three shares to
                            // Date's one.
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);
                                c.RelativeColumn(3);
                                c.RelativeColumn(2);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1f);
                                c.RelativeColumn(1f);
                            });

                            // QuestPDF repeats a table header at the top of every page the table
                            // spans.
                            table.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Date");
                                h.Cell().Element(HeaderCell).Text("Part");
                                h.Cell().Element(HeaderCell).Text("SKU");
                                h.Cell().Element(HeaderCell).Text("Unit");
                                h.Cell().Element(HeaderCell).Text("WS");
                                h.Cell().Element(HeaderCell).Text("WS %");
                                h.Cell().Element(HeaderCell).Text("BF");
                                h.Cell().Element(HeaderCell).Text("BF %");
                                h.Cell().Element(HeaderCell).Text("Gross");
                                h.Cell().Element(HeaderCell).Text("Gross %");
                                h.Cell().Element(HeaderCell).Text("Type");
                            });

                            // Cells fill the table row by row, so each item must write exactly
                            // eleven cells, or later values shift into the wrong columns.
                            foreach (var item in items)
                            {
                                table.Cell().Element(Cell).Text($"{item.Date?.ToString("yyyy-MM-dd") ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Part ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Sku ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Unit ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.WS?.ToString() ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.WSPct?.ToString() ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.BF?.ToString() ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.BFPct?.ToString() ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Gross ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.GrossPct ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Type ?? ""}");
                            }
                        });
                    });
                });
            });

            // Writes the file at the chosen path. A write error is thrown to RunExport.
            doc.GeneratePdf(dlg.FileName);
            MessageBox.Show("PDF exported.", "Workshop Parts Billed");
        }

        /// <summary>
        /// Exports the reconciliation grid GridTransfers, which holds both directions and is
        /// narrowed by the search box, and not the OUT-only financial grid.
        /// </summary>
        private void ExportTransfersExcel()
        {
            var list = GridTransfers.ItemsSource as IEnumerable<dynamic>;
            if (list == null || !list.Any())
            {
                MessageBox.Show("No transfers to export.", "Part Transfers");
                return;
            }

            var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"PartTransfers_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Part Transfers");
            var row = 1;

            // Rows 1 and 2 hold the title and the export time, in the current culture's full date
            // and time format. Row 3 holds the headers, and data starts at row 4.
            ws.Cell(1, 1).Value = "Report Title";
            ws.Cell(1, 2).Value = "Part Transfers";
            ws.Cell(2, 1).Value = "Date";
            ws.Cell(2, 2).Value = DateTime.Now.ToString("f");

            row = 3;
            ws.Cell(row, 1).Value = "Date";
            ws.Cell(row, 2).Value = "Case #";
            ws.Cell(row, 3).Value = "Part";
            ws.Cell(row, 4).Value = "Qty Charged";
            ws.Cell(row, 5).Value = "Wholesale Paid";
            ws.Cell(row, 6).Value = "Below Floor Received";
            ws.Cell(row, 7).Value = "Gross";

            foreach (var item in list)
            {
                row++;
                ws.Cell(row, 1).Value = item.Date?.ToString("yyyy-MM-dd") ?? "";
                ws.Cell(row, 2).Value = item.CaseNumber ?? "";
                ws.Cell(row, 3).Value = item.Part ?? "";
                // These values come straight from the bound transfer rows, without the quantity
                // multiplication that the financial grid applies.
                ws.Cell(row, 4).Value = item.QtyCharged ?? "";
                ws.Cell(row, 5).Value = item.Wholesale ?? "";
                ws.Cell(row, 6).Value = item.BelowFloor ?? "";
                ws.Cell(row, 7).Value = item.Gross ?? "";
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(dlg.FileName);
            MessageBox.Show("Excel exported.", "Part Transfers");
        }

        /// <summary>
        /// Writes the same GridTransfers rows as a seven-column A4 table, with one cell per column
        /// for each row.
        /// </summary>
        private void ExportTransfersPdf()
        {
            var list = GridTransfers.ItemsSource as IEnumerable<dynamic>;
            if (list == null || !list.Any())
            {
                MessageBox.Show("No transfers to export.", "Part Transfers");
                return;
            }

            var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"PartTransfers_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    page.Content().Column(col =>
                    {
                        col.Item().AlignCenter().Text("Part Transfers").FontSize(14).Bold();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);
                                c.RelativeColumn(1.2f);
                                c.RelativeColumn(3);
                                c.RelativeColumn(1);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1.5f);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Date");
                                h.Cell().Element(HeaderCell).Text("Case #");
                                h.Cell().Element(HeaderCell).Text("Part");
                                h.Cell().Element(HeaderCell).Text("Qty");
                                h.Cell().Element(HeaderCell).Text("Wholesale");
                                h.Cell().Element(HeaderCell).Text("Below Floor");
                                h.Cell().Element(HeaderCell).Text("Gross");
                            });

                            foreach (var item in list)
                            {
                                table.Cell().Element(Cell).Text($"{item.Date?.ToString("yyyy-MM-dd") ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.CaseNumber ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Part ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.QtyCharged ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Wholesale ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.BelowFloor ?? ""}");
                                table.Cell().Element(Cell).Text($"{item.Gross ?? ""}");
                            }
                        });
                    });
                });
            });

            doc.GeneratePdf(dlg.FileName);
            MessageBox.Show("PDF exported.", "Part Transfers");
        }









        #region Customer Intelligence

        /// <summary>
        /// Combines the service report, which supplies the top, bottom and summary figures, with a
        /// direct database pass that builds the at-risk lists. All errors go to the status text.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshCustomerIntelligenceAsync()
        {
            try
            {
                TxtCustomerStatus.Text = "Loading customer intelligence...";

                var report = await Data.CustomerIntelligence.GetCustomerIntelligenceAsync();

                // Top 5 customers
                var top5 = report.TopCustomers.Take(5).ToList();
                // The list is typed object so that it can start with a header row carrying Label
                // and IsHeader, followed by customer rows of a different anonymous type.
                var top5Display = new System.Collections.Generic.List<object> { new { Label = "Top 5 Customers", IsHeader = true } };
                top5Display.AddRange(top5.Select(c => (object)new
                {
                    CustomerName = c.Name,
                    PhoneNumber = c.Phone,
                    TotalSpent = c.TotalRevenue,
                    VisitCount = c.VisitCount,
                    FirstVisit = c.FirstSeen,
                    LastVisit = c.LastSeen
                }));
                GridTopCustomers.ItemsSource = top5Display;

                // Bottom 5 customers (lowest spending)
                var bottom5 = report.AllCustomers.OrderBy(c => c.TotalRevenue).Take(5).ToList();
                // The lowest-spending five come from AllCustomers ordered by TotalRevenue
                // ascending. OrderBy is stable, so tied customers keep their source order.
                var bottom5Display = new System.Collections.Generic.List<object> { new { Label = "Bottom 5 Customers", IsHeader = true } };
                bottom5Display.AddRange(bottom5.Select(c => (object)new
                {
                    CustomerName = c.Name,
                    PhoneNumber = c.Phone,
                    TotalSpent = c.TotalRevenue,
                    VisitCount = c.VisitCount,
                    FirstVisit = c.FirstSeen,
                    LastVisit = c.LastSeen
                }));
                GridBottomCustomers.ItemsSource = bottom5Display;

                var sixMonthsAgo = DateTime.Today.AddMonths(-6);

                // At-Risk Regulars Report - get full data
                using var context = new WorkshopDbContext();
                // A last visit earlier than this date puts a customer in the "High Risk" tier.
                var oneYearAgo = DateTime.Today.AddYears(-1);
                // Only customers with more than one work order are loaded, each with all of its
                // work orders. The aggregates below run in memory over those collections.
                var allCustomersData = await context.Customers
                    .Include(c => c.WorkOrders)
                    .Where(c => c.WorkOrders.Count > 1) // Regular customers only
                    .ToListAsync();

                var atRiskRegulars = new System.Collections.Generic.List<AtRiskRegularRow>();
                foreach (var customer in allCustomersData)
                {
                    var allJobs = customer.WorkOrders.ToList();
                    // The nullable cast lets Max return null on an empty sequence instead of
                    // throwing.
                    var lastVisit = allJobs.Max(j => (DateTime?)j.CreatedDate);
                    
                    // At risk = 6+ months since last visit
                    if (lastVisit.HasValue && lastVisit.Value < sixMonthsAgo)
                    {
                        // The first visit and total spent are worked out only for customers who
                        // pass the six-month test.
                        var firstVisit = allJobs.Min(j => (DateTime?)j.CreatedDate);
                        var totalSpent = allJobs.Sum(j => j.TotalAmount);
                        
                        // With today as the reference, a last visit 400 days ago is older than a
                        // year and gets "High Risk". A visit 200 days ago gets "At Risk". A visit
                        // 100 days ago does not add a row.
                        atRiskRegulars.Add(new AtRiskRegularRow
                        {
                            CustomerName = customer.FullName ?? "Unknown",
                            TotalSpent = totalSpent,
                            VisitCount = allJobs.Count,
                            FirstVisit = firstVisit,
                            LastVisit = lastVisit,
                            DaysSinceLastVisit = lastVisit.HasValue ? (DateTime.Today - lastVisit.Value).Days : 0,
                            Tier = oneYearAgo > lastVisit.Value ? "High Risk" : "At Risk" // 1+ year = high risk
                        });
                    }
                }

                // Rows are bound in the order the database returned the customers.
                GridAtRiskRegulars.ItemsSource = atRiskRegulars;

                // At-Risk Customers: were regular (multiple visits) but haven't been in for 6+ months
                // Exclude one-time customers (only 1 job) as they're not "at risk"
                var atRiskCustomers = atRiskRegulars
                    .Where(c => c.LastVisit.HasValue && c.LastVisit.Value < sixMonthsAgo 
                             && c.VisitCount > 1) // Must have been a regular, not one-time
                    .OrderBy(c => c.LastVisit)
                    .ToList();
                // Every row in atRiskRegulars already meets these conditions, so this step keeps
                // all of them and sorts them by oldest last visit. Math.Max guards against
                // division by zero: 900 spent over 3 visits shows as 300.
                GridStaleCustomers.ItemsSource = atRiskCustomers.Select(c => new
                {
                    c.CustomerName,
                    Spent = c.TotalSpent.ToString("C"),
                    Visits = c.VisitCount,
                    AvgSpend = (c.TotalSpent / Math.Max(1, c.VisitCount)).ToString("C"),
                    FirstVisit = c.FirstVisit?.ToString("yyyy-MM-dd") ?? "N/A",
                    LastVisit = c.LastVisit?.ToString("yyyy-MM-dd") ?? "N/A",
                    DaysSinceLastVisit = c.LastVisit.HasValue ? (DateTime.Today - c.LastVisit.Value).Days : 0,
                    Tier = c.LastVisit.HasValue && c.LastVisit.Value < oneYearAgo ? "High Risk" : "At Risk"
                }).ToList();

                // Summary stats
                TxtTotalCustomers.Text = report.UniqueCount.ToString();
                // Unlike the at-risk count, the totals come from the service report, so the two
                // may be counted over different customer sets.
                TxtCustomerRevenue.Text = report.TotalRevenue.ToString("C");
                TxtAvgRevenue.Text = report.AvgRevenuePerCustomer.ToString("C");
                TxtReturnRate.Text = FormatPercent(report.ReturnRate);
                // The at-risk count is the number of rows in the stale-customer grid.
                TxtAtRiskCount.Text = atRiskCustomers.Count.ToString();

                TxtCustomerStatus.Text = $"Loaded {report.AllCustomers.Count} unique customers. {atRiskCustomers.Count} at risk.";
            }
            catch (Exception ex)
            {
                // Only the message is shown, so failures from this refresh never reach the Loaded
                // handler's error dialog.
                TxtCustomerStatus.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// RefreshCustomerIntelligenceAsync catches its own exceptions, so this async void handler
        /// does not throw.
        /// </summary>
        private async void BtnRefreshCustomerIntelligence_Click(object sender, RoutedEventArgs e) => await RefreshCustomerIntelligenceAsync();

        #endregion

        #region Vehicle Intelligence

        /// <summary>
        /// Binds the year, make, model and color breakdowns from one service report, then the
        /// top-vehicle insights and VIN density from two further calls. Any failure replaces the
        /// status text with the error message.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshVehicleIntelligenceAsync()
        {
            try
            {
                TxtVehicleStatus.Text = "Loading vehicle analysis...";

                var report = await Data.VehicleIntelligence.GetVehicleIntelligenceAsync();

                // Year distribution
                GridYearDistribution.ItemsSource = report.ByYear.Select(y => new
                {
                    Year = y.Year,
                    VehicleCount = y.VehicleCount,
                    TotalRevenue = y.TotalRevenue,
                    AvgRoDollars = y.AvgRoDollars,
                    RevenuePercent = y.RevenuePercent
                });

                // Make distribution
                GridMakeDistribution.ItemsSource = report.ByMake.Select(m => new
                {
                    IsInDb = m.InHub,
                    Make = m.Make,
                    VehicleCount = m.VehicleCount,
                    TotalRevenue = m.TotalRevenue,
                    AvgRoDollars = m.AvgRoDollars,
                    RevenuePercent = m.RevenuePercent
                });

                // Model distribution
                GridModelDistribution.ItemsSource = report.ByModel.Take(20).Select(m => new
                {
                    Make = m.Make,
                    Model = m.Model,
                    VehicleCount = m.VehicleCount,
                    TotalRevenue = m.TotalRevenue,
                    RevenuePercent = m.RevenuePercent
                });

                // Color distribution
                GridColorDistribution.ItemsSource = report.ByColor.Select(c => new
                {
                    Color = c.Color,
                    VehicleCount = c.VehicleCount,
                    TotalRevenue = c.TotalRevenue,
                    AvgRoDollars = c.AvgRoDollars,
                    RevenuePercent = c.RevenuePercent
                });

                // Top Vehicle Insights
                var insights = await Data.VehicleIntelligence.GetTopVehicleInsightsAsync();
                // The insight rows are projected member for member, so the grid binds to an
                // anonymous type rather than the service type.
                GridVehicleInsights.ItemsSource = insights.Select(i => new
                {
                    i.CustomerName,
                    i.Vehicle,
                    i.Plate,
                    i.SourceIcon,
                    i.TotalSpent,
                    i.VisitCount,
                    i.LastVisitDate,
                    i.OpenJobs
                });

                // VIN Density
                var vinDensity = await Data.VehicleIntelligence.GetVehicleVinDensityAsync();
                // InHub is renamed IsInDb, the same name the make grid uses for this flag.
                GridMakeVinDensity.ItemsSource = vinDensity.Select(v => new
                {
                    IsInDb = v.InHub,
                    Make = v.Make,
                    VehicleCount = v.VehicleCount,
                    TotalRecords = v.TotalRecords
                });

                // Each model entry is flattened from its make group. The Model text is split on "
                // - ": "Ford - Focus" gives Make "Ford" and Model "Focus". Text without the
                // separator is used whole for both Make and Model, and any segments after the
                // second are dropped.
                GridModelVinDensity.ItemsSource = vinDensity.SelectMany(v => v.Models).Select(m => new
                {
                    Make = m.Model.Split(" - ")[0],
                    Model = m.Model.Contains(" - ") ? m.Model.Split(" - ")[1] : m.Model,
                    VehicleCount = m.VehicleCount,
                    TotalRecords = m.TotalRecords
                });

                // Summary stats
                TxtUniqueVehicles.Text = report.TotalVehicles.ToString();
                TxtTotalVehicleRevenue.Text = report.TotalRevenue.ToString("C");
                // The first and last ByYear entries are shown as oldest and newest, so these
                // labels are right only while the service returns years in ascending order. An
                // empty list shows "N/A".
                TxtOldestVehicle.Text = report.ByYear.FirstOrDefault()?.Year.ToString() ?? "N/A";
                TxtNewestVehicle.Text = report.ByYear.LastOrDefault()?.Year.ToString() ?? "N/A";
                // The most common make and model are the first entries of ByMake and ByModel,
                // which assumes the service orders them by count.
                TxtMostCommonMake.Text = report.ByMake.FirstOrDefault()?.Make ?? "N/A";
                TxtMostCommonModel.Text = report.ByModel.FirstOrDefault()?.Model ?? "N/A";

                // The first number is the report's distinct vehicle total; the second adds
                // VehicleCount across all years.
                TxtVehicleStatus.Text = $"Loaded {report.TotalVehicles} unique vehicles from {report.ByYear.Sum(y => y.VehicleCount)} service records.";
            }
            catch (Exception ex)
            {
                TxtVehicleStatus.Text = $"Error: {ex.Message}";
            }
        }

        private async void BtnRefreshVehicleIntelligence_Click(object sender, RoutedEventArgs e) => await RefreshVehicleIntelligenceAsync();

        #endregion

        #region Helpers

        /// <summary>
        /// The dialogs are owned by this window, which keeps them in front of it.
        /// </summary>
        private Window? GetOwner() => this;

        /// <summary>Payments per day in the financial tab's range; empty when the database cannot be read.</summary>
        private Dictionary<DateTime, decimal> LoadDailyRevenueSafe()
        {
            try
            {
                // The window runs from midnight of From up to, but not including, midnight after
                // To, so payments made on the To day count. A To of the 10th gives an upper bound
                // of the 11th at 00:00. Empty pickers fall back to 30 days ago and today, as the
                // financial refresh does.
                var from = (DpFinFrom.SelectedDate ?? DateTime.Today.AddDays(-30)).Date;
                var to = (DpFinTo.SelectedDate ?? DateTime.Today).Date.AddDays(1);
                using var context = new WorkshopDbContext();
                // The date filter runs in the database. Grouping by calendar day runs in memory
                // after AsEnumerable, and the amounts are summed per day.
                return context.Payments.AsNoTracking()
                    .Where(p => p.PaymentDate >= from && p.PaymentDate < to)
                    .AsEnumerable()
                    .GroupBy(p => p.PaymentDate.Date)
                    .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
            }
            catch (Exception)
            {
                // Any exception, from opening the context or from the query, yields an empty
                // dictionary instead of an error.
                return new Dictionary<DateTime, decimal>();
            }
        }

        private string FormatPercent(decimal pct)
        {
            // "P2" multiplies by 100 and keeps two decimals in the current culture, so 0.1234
            // shows as 12.34 % in a typical English culture; the input is a fraction, not a
            // percentage.
            var result = pct.ToString("P2");
            if (result.Contains("NaN") || result.Contains("∞") || result.Contains("Infinity"))
                return "-";
            return result;
        }

        // Helper class for at-risk customers
        public class AtRiskRegularRow
        {
            /// <summary>
            /// Holds one at-risk customer row. Its formatted and derived properties are computed
            /// from the stored values each time they are read, so they always match them.
            /// </summary>
            public string CustomerName { get; set; } = string.Empty;
            public decimal TotalSpent { get; set; }
            public string TotalSpentFormatted => TotalSpent.ToString("C");
            public int VisitCount { get; set; }
            /// <summary>
            /// A visit count of zero or less gives an average of 0 instead of throwing a division
            /// error.
            /// </summary>
            public decimal AvgPerVisit => VisitCount > 0 ? TotalSpent / VisitCount : 0;
            public string AvgPerVisitFormatted => AvgPerVisit.ToString("C");
            public DateTime? FirstVisit { get; set; }
            public DateTime? LastVisit { get; set; }
            public int DaysSinceLastVisit { get; set; }
            public string Tier { get; set; } = string.Empty;
            /// <summary>
            /// RowColor is 0 for "High Risk" and 1 for every other tier, including an empty one.
            /// </summary>
            public int RowColor => Tier == "High Risk" ? 0 : 1; // For styling in XAML
        }

        #endregion
    }
}
