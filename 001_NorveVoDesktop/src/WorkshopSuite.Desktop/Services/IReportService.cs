/*
 * Declares the stock, sales and customer-spend report queries and the CSV and PDF exports that the
 * reports window calls; ReportService implements them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using WorkshopSuite.Models;
using WorkshopSuite.Services.Reports;

namespace WorkshopSuite.Services
{
    /// <summary>The stock reports and exports of the reports window.</summary>
    public interface IReportService
    {
        Task ExportCsvAsync(IEnumerable itemsSource, string filePath);
        /// <summary>
        /// includeTotals decides whether a grid's summary rows reach the PDF; by default they are
        /// left out.
        /// </summary>
        Task ExportDataGridPdfAsync(DataGrid grid, string filePath, string title, bool includeTotals = false);
        Task ExportPdfAsync(FlowDocument document, string filePath);
        /// <summary>
        /// threshold is the stock level at or below which a part is listed.
        /// </summary>
        Task<IReadOnlyList<InventoryPartSummaryDto>> GetLowStockReportAsync(int threshold);
        Task<IReadOnlyList<InventoryPartSummaryDto>> GetRestockReportAsync();
        Task<IReadOnlyList<TopSellingPart>> GetTopSellingPartsAsync(DateTime start, DateTime end);
        Task<IReadOnlyList<DeadStockRow>> GetDeadStockReportAsync(DateTime start, DateTime end);
        Task<IReadOnlyList<InventoryPartSummaryDto>> GetFullInventoryReportAsync();
        Task<IReadOnlyList<StockActivityRow>> GetStockActivityReportAsync(DateTime start, DateTime end);
        Task<IReadOnlyList<ClientSpendRow>> GetClientSpendReportAsync(DateTime start, DateTime end);
        Task<IReadOnlyList<TyreSaleRow>> GetTyreSalesReportAsync(DateTime start, DateTime end);
        /// <summary>
        /// Returns a plain Task, so a caller learns only that the report finished, or was cancelled
        /// through ct, and never gets its rows.
        /// </summary>
        Task GetCustomReportAsync(DateTime start, DateTime end, CancellationToken ct);
    }
}
