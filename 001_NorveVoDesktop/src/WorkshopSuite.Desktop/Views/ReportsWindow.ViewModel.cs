/*
 * Code-behind for the reports window: each button handler reads filter controls, awaits a query on
 * the shared ReportsViewModel, and pushes the results into named grids and text blocks. The view
 * model is attached once, through InitializeViewModel, and is the DataContext and the only data
 * source for every handler. The financial PDF export queries the transactions again, reads their
 * fields by reflection, and lays them out as a QuestPDF table whose columns depend on the current
 * account tier. Failures are caught in each handler and shown as a dialog or a message box rather
 * than thrown to the dispatcher.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Data;
using WorkshopSuite.Helpers;
using WorkshopSuite.ViewModels;

namespace WorkshopSuite.Views;

public partial class ReportsWindow : Window
{
    /// <summary>
    /// Assigned in InitializeViewModel; every handler dereferences it, so that method must run
    /// before the window is shown.
    /// </summary>
    private ReportsViewModel _viewModel = null!;

    private void InitializeViewModel(ReportsViewModel viewModel)
    {
        // Runs first so the named controls the handlers use exist before any Loaded or Click event
        // can fire.
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Data loading is deferred to Loaded, so the window is already on screen while
        // LoadDataAsync runs.
        Loaded += ReportsWindow_Loaded;
    }

    private async void ReportsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadDataAsync();
    }

    private async void GenerateFinancialTransactions_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var fromDate = FinancialFromDate.SelectedDate;
            var toDate = FinancialToDate.SelectedDate;
            
            // The tuple carries both the summary figures and the transaction sequence; tax is not
            // displayed here.
            var (totalRevenue, partsRevenue, laborRevenue, tax, transactions) = await _viewModel.GenerateFinancialReportAsync(fromDate, toDate);
            
            // The "C" format uses the current culture's currency, unlike the PDF, which appends
            // the configured currency symbol.
            FinTotalRevenueText.Text = totalRevenue.ToString("C");
            FinPartsRevenueText.Text = partsRevenue.ToString("C");
            FinLaborRevenueText.Text = laborRevenue.ToString("C");
            
            // Materialising the sequence gives a count for the average; a null sequence becomes an
            // empty list so the division below is skipped.
            var transactionsList = transactions?.Cast<object>().ToList() ?? new System.Collections.Generic.List<object>();
            // Average ticket is revenue divided by transaction count, for example 1000 over 4
            // transactions gives 250; with no transactions it is 0.
            var avgTicket = transactionsList.Count > 0 ? totalRevenue / transactionsList.Count : 0;
            FinAvgTicketText.Text = avgTicket.ToString("C");

            // The grid is bound to the original sequence, not the copied list.
            FinancialReportGrid.ItemsSource = transactions;
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private void ExportFinancialCsv_Click(object sender, RoutedEventArgs e)
    {
        ShowToast("CSV export is on the Roadmap", "ToastInfo");
    }

    private async void ExportFinancialTransactionsPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var fromDate = FinancialFromDate.SelectedDate;
            var toDate = FinancialToDate.SelectedDate;

            // The report is queried again with the same dates; only the transactions are kept from
            // the tuple.
            var (_, _, _, _, transactions) = await _viewModel.GenerateFinancialReportAsync(fromDate, toDate);
            var txns = transactions?.Cast<object>().ToList() ?? new System.Collections.Generic.List<object>();

            // An empty result stops the export before the save dialog opens, so no empty PDF is
            // written.
            if (txns.Count == 0)
            {
                ShowToast(LocalizationHelper.Get("NoReportData") ?? "Brak danych fransakcji", "ToastInfo");
                return;
            }

            var filterText = BuildDateRangeSubtitle(fromDate, toDate);
            // With no current account the tier falls back to 3, which enables both the admin
            // columns and the customer-name column.
            var tier = AccountContext.CurrentAccount?.UserTier ?? 3;
            // Tier above 1 adds the profit-share column content and the eighth technician column.
            var isUserTierAdmin = tier > 1;
            var currencySymbol = string.IsNullOrEmpty(AppSettings.Current.Display.CurrencySymbol)
                ? "PLN"
                : AppSettings.Current.Display.CurrencySymbol;

            // A null subtitle gives "CALY_OKRES" in the file name; otherwise spaces become
            // underscores, so "From <date>" becomes "From_<date>".
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Raport_Finansowy_{(filterText ?? "CALY_OKRES").Replace(" ", "_")}.pdf",
                Filter = LocalizationHelper.Get("ExportPdfDialogFilter") ?? "Dokumenty PDF (*.pdf)|*.pdf|Wszystkie pliki (*.*)|*.*",
                DefaultExt = ".pdf"
            };
            // Cancelling the dialog returns without generating anything or showing a message.
            if (dialog.ShowDialog() != true) return;

            var titleLang = LocalizationHelper.Get("FinancialReportTitle") ?? "Raport Finansowy";
            var fromLabel = LocalizationHelper.Get("FromDate") ?? "Od";
            var toLabel = LocalizationHelper.Get("ToDateValue") ?? "Do";
            var revenueLabel = LocalizationHelper.Get("TotalRevenue") ?? "Przychód gotowkowy";
            var partsRevenueLabel = LocalizationHelper.Get("PartsRevenue") ?? "Przychód z części";
            var laborRevenueLabel = LocalizationHelper.Get("LaborRevenue") ?? "Przychód z robocizny";
            var avgTicketLabel = LocalizationHelper.Get("AvgTicket") ?? "Średni paragon";
            var transactionsLang = LocalizationHelper.Get("FinancialTransactions") ?? "Transakcje";
            var dateLabel = LocalizationHelper.Get("Date") ?? "Data";
            var amountLabel = LocalizationHelper.Get("Amount") ?? "Kwota";
            var descLabel = LocalizationHelper.Get("Description") ?? "Opis";

            // Tier above 2 shows the customer name in the seventh column; otherwise that column
            // repeats the description.
            var showsCustomerName = tier > 2;
            // For admins the third header shows the remaining share percentage, for example a
            // ProfitSharePercentage of 30 gives "70% " plus the configured tax label.
            var columnLabel3 = isUserTierAdmin
                ? ($"{100 - (AppSettings.Current.Fees.ProfitSharePercentage)}% " + (AppSettings.Current.Pdf.ProfitShareTax ?? ""))
                : (LocalizationHelper.Get("TransactionIdColumn") ?? "Transaction ID");
            var customerColumnLabel = showsCustomerName
                ? (LocalizationHelper.Get("CustomerName") ?? "Klient")
                : (LocalizationHelper.Get("Description") ?? "Opis");
            var techLabel = LocalizationHelper.Get("TechnicianColumn") ?? "Technik";

            Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(2, Unit.Centimetre);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(12).FontFamily(Fonts.Arial));

                        page.Header().Element(header => header.Row(row =>
                        {
                            row.RelativeItem().Column(col =>
                            {
                                col.Item().Text(titleLang).FontSize(20).SemiBold().FontColor(Colors.Blue.Medium);
                                col.Item().Text(filterText ?? LocalizationHelper.Get("ReportCalculationDate") ?? "Cały okres").FontSize(10).FontColor(Colors.Grey.Medium);
                            });
                        }));

                        page.Content().Column(col =>
                        {
                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(defs =>
                                {
                                    // Seven columns always, plus an eighth when isUserTierAdmin;
                                    // the header and each data row below add cells under the same
                                    // condition, so rows stay aligned.
                                    defs.ConstantColumn(30);
                                    defs.RelativeColumn(2);
                                    defs.ConstantColumn(25);
                                    defs.RelativeColumn(1.5f);
                                    defs.RelativeColumn(1.5f);
                                    defs.RelativeColumn(1);
                                    defs.RelativeColumn(1.5f);
                                    if (isUserTierAdmin) defs.RelativeColumn(1.5f);
                                });
                                table.Header(h =>
                                {
                                    h.Cell().Element(HeaderCell).Text("Nr");
                                    h.Cell().Element(HeaderCell).Text(transactionsLang);
                                    h.Cell().Element(HeaderCell).Text(columnLabel3);
                                    h.Cell().Element(HeaderCell).Text(dateLabel);
                                    h.Cell().Element(HeaderCell).Text(amountLabel);
                                    h.Cell().Element(HeaderCell).Text(descLabel);
                                    h.Cell().Element(HeaderCell).Text(customerColumnLabel);
                                    if (isUserTierAdmin) h.Cell().Element(HeaderCell).Text(techLabel);
                                });

                                // Rows are numbered from 1 by loop index, independent of the
                                // transaction Id.
                                for (int i = 0; i < txns.Count; i++)
                                {
                                    var item = txns[i];
                                    // Items are read by property name through reflection, so any
                                    // element type with matching property names works.
                                    var type = item.GetType();

                                    // A missing property or null value yields an empty string
                                    // rather than "null".
                                    string GetText(string name) =>
                                        System.Convert.ToString(type.GetProperty(name)?.GetValue(item) ?? string.Empty) ?? string.Empty;

                                    // Missing properties fall back to Id 0, the current time for
                                    // Date, and 0 for the amounts.
                                    var id = System.Convert.ToInt32(type.GetProperty("Id")?.GetValue(item) ?? 0);
                                    var date = (DateTime)(type.GetProperty("Date")?.GetValue(item) ?? DateTime.Now);
                                    var vehicle = GetText("Description");
                                    var customer = showsCustomerName ? GetText("CustomerName") : vehicle;
                                    // The decimal casts unbox, so a property of another numeric
                                    // type throws InvalidCastException, which ends in the catch
                                    // and its error message.
                                    var amount = (decimal)(type.GetProperty("Amount")?.GetValue(item) ?? 0m);
                                    var partsAmount = (decimal)(type.GetProperty("PartsAmount")?.GetValue(item) ?? 0m);
                                    // PartsAmount and LabourAmount are read but not placed in any
                                    // cell.
                                    var labourAmount = (decimal)(type.GetProperty("LabourAmount")?.GetValue(item) ?? 0m);
                                    var technicianName = GetText("TechnicianName");

                                    table.Cell().Element(DataItemCell).AlignLeft().Text($"{i + 1}");
                                    // D5 pads the Id to five digits, so Id 42 prints as #00042.
                                    table.Cell().Element(DataItemCell).AlignLeft().Text($"#{id:D5}");
                                    var profit = (100 - AppSettings.Current.Fees.ProfitSharePercentage);
                                    // Share amount is amount times the remaining percentage, for
                                    // example 200 with a 30 percent profit share gives 70% of 200,
                                    // printed as 140.00.
                                    var taxAmount = isUserTierAdmin ? (amount * (profit / 100m)) : 0m;
                                    table.Cell().Element(DataItemCell).AlignLeft().Text(isUserTierAdmin ? $"{profit}% {taxAmount:N2} {AppSettings.Current.Pdf.ProfitShareTax ?? ""}" : $"#{id:D5}");
                                    table.Cell().Element(DataItemCell).AlignLeft().Text(date.ToString("dd.MM.yyyy HH:mm"));
                                    table.Cell().Element(DataItemCell).AlignRight().Text($"{amount:N2} {currencySymbol}");
                                    table.Cell().Element(DataItemCell).AlignLeft().Text(vehicle);
                                    table.Cell().Element(DataItemCell).AlignRight().Text(customer);
                                    if (isUserTierAdmin) table.Cell().Element(DataItemCell).AlignRight().Text(technicianName);
                                }
                            });

                            col.Item().Height(1, Unit.Centimetre);
                            // Footer totals come from the view model's properties, not from the
                            // tuple discarded above.
                            col.Item().AlignRight().Text($"{revenueLabel}: {_viewModel.TotalRevenue:N2} {currencySymbol}").FontSize(11).SemiBold();
                            col.Item().AlignRight().Text($"{partsRevenueLabel}: {_viewModel.PartsRevenue:N2} {currencySymbol}").FontSize(9).FontColor(Colors.Grey.Medium);
                            col.Item().AlignRight().Text($"{laborRevenueLabel}: {_viewModel.LaborRevenue:N2} {currencySymbol}").FontSize(9).FontColor(Colors.Grey.Medium);
                        });

                        // The footer renders as the localised page word, the current page, " z ",
                        // and the total page count.
                        page.Footer().Element(footer => footer.AlignCenter().Text(text =>
                        {
                            text.Span($"{LocalizationHelper.Get("PageIndexVarious") ?? "Strona"} ");
                            text.CurrentPageNumber();
                            text.Span(" z ");
                            text.TotalPages();
                        }));
                    });
                }).GeneratePdf(dialog.FileName);

            ShowToast(LocalizationHelper.Get("PdfExportSuccess") ?? "Raport PDF został pomyślnie wygenerowany!", "ToastSuccess");
        }
        catch (Exception ex)
        {
            ShowToast($"{LocalizationHelper.Get("PdfExportError") ?? "Nie udało się wygenerować pliku PDF"}: {ex.Message}", "ToastError");
        }

        // Declared as static local functions after the try block; they are in scope across the
        // whole method, including the lambdas above.
        static IContainer HeaderCell(IContainer container) =>
            container
                .DefaultTextStyle(x => x.SemiBold())
                .PaddingVertical(4)
                .BorderBottom(1)
                .BorderColor(Colors.Grey.Lighten2);

        static IContainer DataItemCell(IContainer container) =>
            container.PaddingVertical(2);
    }

    private async void GenerateTechnicianReportVm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var fromDate = TechFromDate.SelectedDate;
            var toDate = TechToDate.SelectedDate;
            
            // Two separate queries with the same dates: one yields the text summary, the other the
            // per-technician rows.
            var summary = await _viewModel.GenerateTechnicianReportAsync(fromDate, toDate);
            TechSummaryText.Text = summary;

            var technicianStats = await _viewModel.GenerateTechnicianReportItemsAsync(fromDate, toDate);
            TechnicianReportGrid.ItemsSource = technicianStats;
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private async void GenerateInventoryReportVm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The report kind comes from the selected item's Tag; with no selection or no Tag it
            // defaults to "stock", and any other tag runs the parts usage report.
            var reportType = ((ComboBoxItem)InventoryReportTypeBox.SelectedItem)?.Tag?.ToString() ?? "stock";
            
            if (reportType == "stock")
            {
                var summary = await _viewModel.GenerateInventoryReportAsync();
                InventorySummaryText.Text = summary;
            }
            else
            {
                var summary = await _viewModel.GeneratePartsUsageReportAsync();
                InventorySummaryText.Text = summary;
            }
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private async void GenerateTopCustomersVm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Requests the top 10 customers.
            var customers = await _viewModel.GenerateTopCustomersReportAsync(10);
            AnalyticsReportGrid.ItemsSource = customers;
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private async void GenerateRepeatCustomersVm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Returns early with a message when RepeatVisitsReport is null, before the analytics
            // query runs.
            if (_viewModel.RepeatVisitsReport == null)
            {
                ShowToast("Brak danych powracających klientów", "ToastInfo");
                return;
            }

            var metrics = await _viewModel.GenerateCustomerAnalyticsAsync();
            TotalCustomersText.Text = metrics.TotalCustomers.ToString();
            // F1 shows the repeat rate with one decimal, for example 37.5%.
            RepeatRateText.Text = $"{metrics.RepeatCustomerRate:F1}%";
            AvgCLVText.Text = metrics.AverageCustomerLifetimePLN.ToString("C");

            AnalyticsReportGrid.ItemsSource = _viewModel.RepeatVisitsReport;
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private async void GenerateAtRiskCustomersVm_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Metrics fields are filled even when no at-risk customers are found below.
            var metrics = await _viewModel.GenerateCustomerAnalyticsAsync();
            TotalCustomersText.Text = metrics.TotalCustomers.ToString();
            RepeatRateText.Text = $"{metrics.RepeatCustomerRate:F1}%";
            AvgCLVText.Text = metrics.AverageCustomerLifetimePLN.ToString("C");

            // Matches any tier whose name contains "At Risk" as a case-sensitive substring; a null
            // CustomerTiers gives a null list and the same message as an empty one.
            var atRisk = _viewModel.CustomerTiers?.Where(t => t.Tier.Contains("At Risk")).ToList();
            if (atRisk == null || atRisk.Count == 0)
            {
                ShowToast("Brak klientów do ponownego zaangażowania", "ToastInfo");
                return;
            }

            AnalyticsReportGrid.ItemsSource = atRisk;
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private void CustomerSearchBoxVm_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every text change, so the grid is refilled on each keystroke.
        var customers = _viewModel.SearchCustomers(CustomerSearchBox.Text);
        CustomerListGrid.ItemsSource = customers;
    }

    private void CustomerSearchBoxVm_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Down arrow moves selection and focus from the search box to the first result, only when
        // results exist.
        if (e.Key == System.Windows.Input.Key.Down && CustomerListGrid.Items.Count > 0)
        {
            CustomerListGrid.SelectedIndex = 0;
            CustomerListGrid.Focus();
        }
    }

    private async void LoadCustomerHistoryVm_Click(object sender, RoutedEventArgs e)
    {
        // Only a CustomerDto selection is accepted; no selection shows a message without calling
        // the view model.
        if (CustomerListGrid.SelectedItem is not Data.CustomerDto selectedCustomer)
        {
            ShowToast(LocalizationHelper.Get("PleaseSelectCustomer") ?? "Proszę wybrać klienta", "ToastInfo");
            return;
        }

        try
        {
            var history = await _viewModel.GetCustomerHistoryAsync(selectedCustomer.Id);
            CustomerHistoryGrid.ItemsSource = history;
            // TotalCustomerOrders and LifetimeValue are read from the view model after the history
            // call returns.
            CustomerHistorySummary.Text = $"Łącznie wizyt: {_viewModel.TotalCustomerOrders}, Łączne przychody: {_viewModel.LifetimeValue:C}";
        }
        catch (Exception ex)
        {
            WorkshopSuite.Helpers.DialogHelper.ShowError(this, ex.Message);
        }
    }

    private void BackToDashboardVm_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowToast(string message, string styleKey)
    {
        // Only "ToastError" maps to the error icon; every other style key shows the information
        // icon.
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, styleKey == "ToastError" ? MessageBoxImage.Error : MessageBoxImage.Information);
    }

    /// <summary>
    /// Both null gives null, which callers replace with an "entire period" fallback; one bound
    /// gives "From" or "To" with that date; both give "from - to" in yyyy-MM-dd.
    /// </summary>
    private static string? BuildDateRangeSubtitle(DateTime? from, DateTime? to) => (from, to) switch
    {
        (null, null) => null,
        (_, null) => $"From {from:yyyy-MM-dd}",
        (null, _) => $"To {to:yyyy-MM-dd}",
        _ => $"{from:yyyy-MM-dd} - {to:yyyy-MM-dd}"
    };
}
