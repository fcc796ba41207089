/*
 * Builds stock, sales and customer-spend reports as in-memory lists, and writes grid or document
 * content to CSV and PDF files. Parts come from the shared inventory store, invoices from the
 * shared invoice store, and stock transactions from the tenant API in cloud mode or the local
 * database otherwise. MovementsAsync joins each transaction to its part and trims it to the
 * requested days, and the public report methods then filter, group and sort the result. The
 * exports first turn their source into header and row strings through ToTable or a TextRange, then
 * pass them to QuestPDF or a StringBuilder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WorkshopSuite.Models;
using WorkshopSuite.Services.Reports;

namespace WorkshopSuite.Services
{
    /// <summary>
    /// Stock reports on the parts and stock movements (the tenant API in cloud mode, the local
    /// database otherwise), and the CSV and PDF exports of the reports window.
    /// </summary>
    public class ReportService : IReportService
    {
        /// <summary>
        /// Totals rows are always kept in CSV. Every value is quoted and inner quotes are doubled,
        /// so 5" tyre becomes "5"" tyre", and commas or line breaks stay inside one field.
        /// </summary>
        public Task ExportCsvAsync(IEnumerable itemsSource, string filePath)
        {
            var (headers, rows) = ToTable(itemsSource, includeTotals: true);
            var csv = new StringBuilder();
            foreach (var line in rows.Prepend(headers))
            {
                csv.AppendLine(string.Join(",", line.Select(value => $"\"{value.Replace("\"", "\"\"")}\"")));
            }

            return File.WriteAllTextAsync(filePath, csv.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// The grid's items are read on the calling thread, before Task.Run, because a WPF DataGrid
        /// may only be touched from its own thread; only the PDF layout and the file write run in
        /// the background.
        /// </summary>
        public Task ExportDataGridPdfAsync(DataGrid grid, string filePath, string title, bool includeTotals = false)
        {
            var (headers, rows) = ToTable(grid.ItemsSource, includeTotals);
            return Task.Run(() => Document.Create(container => container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(20);
                page.DefaultTextStyle(x => x.FontSize(8));
                page.Header().PaddingBottom(8).Text($"{title} - {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(14).Bold();
                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        foreach (var _ in headers) columns.RelativeColumn();
                    });
                    table.Header(header =>
                    {
                        foreach (var name in headers) header.Cell().Background(Colors.Grey.Lighten2).Padding(3).Text(name).SemiBold();
                    });
                    // The rows are flattened into one sequence of cells. QuestPDF fills them left
                    // to right and wraps after the last column, and they line up because every
                    // ToTable row has one value per header.
                    foreach (var value in rows.SelectMany(r => r))
                    {
                        table.Cell().PaddingVertical(2).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Text(value);
                    }
                });
                page.Footer().AlignCenter().Text(x =>
                {
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });
            })).GeneratePdf(filePath));
        }

        /// <summary>
        /// The text is read on the calling thread because a FlowDocument belongs to the thread that
        /// created it; only plain text reaches the PDF, and formatting, images and tables are lost.
        /// </summary>
        public Task ExportPdfAsync(FlowDocument document, string filePath)
        {
            var text = new TextRange(document.ContentStart, document.ContentEnd).Text;
            return Task.Run(() => Document.Create(container => container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(10));
                page.Content().Column(column =>
                {
                    // Each line becomes one column item; splitting on newline and trimming a
                    // trailing carriage return handles both kinds of line ending.
                    foreach (var paragraph in text.Split('\n'))
                    {
                        column.Item().PaddingBottom(4).Text(paragraph.TrimEnd('\r'));
                    }
                });
            })).GeneratePdf(filePath));
        }

        /// <summary>
        /// threshold is inclusive, so with 5 a part holding exactly 5 is listed. The lowest stock
        /// comes first.
        /// </summary>
        public async Task<IReadOnlyList<InventoryPartSummaryDto>> GetLowStockReportAsync(int threshold) =>
            (await PartsAsync()).Where(p => p.QuantityOnHand <= threshold).OrderBy(p => p.QuantityOnHand).ToList();

        /// <summary>
        /// Lists only parts strictly below their minimum, sorted by shortfall: a part at 2 of
        /// minimum 10 (-8) comes before one at 4 of minimum 6 (-2).
        /// </summary>
        public async Task<IReadOnlyList<InventoryPartSummaryDto>> GetRestockReportAsync() =>
            (await PartsAsync()).Where(p => p.QuantityOnHand < p.MinimumStockLevel).OrderBy(p => p.QuantityOnHand - p.MinimumStockLevel).ToList();

        /// <summary>
        /// Groups sale transactions by part. QtySold sums their quantities, TimesOrdered counts the
        /// transactions, and TotalIncVat prices the quantity at the part's current selling price.
        /// Sales of 2, 1 and 4 at a price of 50 give 7, 3 and 350.
        /// </summary>
        public async Task<IReadOnlyList<TopSellingPart>> GetTopSellingPartsAsync(DateTime start, DateTime end) =>
            (await MovementsAsync(start, end))
                .Where(m => m.Transaction.Type == TransactionType.Sale)
                .GroupBy(m => m.Part.PartId)
                .Select(g =>
                {
                    var part = DtoCopy<TopSellingPart>(g.First().Part);
                    part.QtySold = g.Sum(m => m.Transaction.Quantity);
                    part.TimesOrdered = g.Count();
                    part.TotalIncVat = part.QtySold * part.SellingPrice;
                    return part;
                })
                .OrderByDescending(p => p.QtySold)
                .ToList();

        /// <summary>Parts in stock that did not move in the range.</summary>
        public async Task<IReadOnlyList<DeadStockRow>> GetDeadStockReportAsync(DateTime start, DateTime end)
        {
            // The whole history is loaded so LastMovement can fall outside the range. The end is
            // one day before MaxValue because MovementsAsync adds a day to the end date, and
            // DateTime.MaxValue plus one day would throw.
            var all = await MovementsAsync(DateTime.MinValue, DateTime.MaxValue.AddDays(-1));
            var from = start.Date;
            var to = end.Date.AddDays(1);
            // Keeps parts that have stock and no movement between start and the end of end's day.
            // The cast to DateTime? makes Max return null for a part that never moved, instead of
            // throwing on an empty sequence. The highest stock value (quantity times cost) comes
            // first.
            return (await PartsAsync())
                .Where(p => p.QuantityOnHand > 0 && !all.Any(m => m.Part.PartId == p.PartId && m.Transaction.TransactionDate >= from && m.Transaction.TransactionDate < to))
                .Select(p => new DeadStockRow
                {
                    PartNumber = p.PartNumber, PartName = p.PartName, QuantityOnHand = p.QuantityOnHand, StockValue = p.QuantityOnHand * p.CostPrice,
                    LastMovement = all.Where(m => m.Part.PartId == p.PartId).Max(m => (DateTime?)m.Transaction.TransactionDate)
                })
                .OrderByDescending(r => r.StockValue)
                .ToList();
        }

        public async Task<IReadOnlyList<InventoryPartSummaryDto>> GetFullInventoryReportAsync() => await PartsAsync();

        /// <summary>
        /// Not cancellable; GetCustomReportAsync runs the same query with a token.
        /// </summary>
        public Task<IReadOnlyList<StockActivityRow>> GetStockActivityReportAsync(DateTime start, DateTime end) => ActivityAsync(start, end, CancellationToken.None);

        /// <summary>Invoiced per customer in the range (archived invoices left out).</summary>
        public async Task<IReadOnlyList<ClientSpendRow>> GetClientSpendReportAsync(DateTime start, DateTime end) =>
            (await InvoiceMemoryStore.Shared.GetAllAsync() ?? new())
                .Where(i => i.Status != InvoiceStatus.Cancelled && i.InvoiceDate >= start.Date && i.InvoiceDate < end.Date.AddDays(1))
                .GroupBy(i => i.CustomerName)
                .Select(g => new ClientSpendRow { ClientName = g.Key, TotalValue = g.Sum(i => i.TotalAmount) })
                .ToList();

        /// <summary>
        /// One row per tyre sale, in date order; TyreSalePrice is the quantity times the part's
        /// current selling price.
        /// </summary>
        public async Task<IReadOnlyList<TyreSaleRow>> GetTyreSalesReportAsync(DateTime start, DateTime end) =>
            (await MovementsAsync(start, end))
                .Where(m => m.Transaction.Type == TransactionType.Sale && m.Part.Category == PartCategory.Tires)
                .Select(m => new TyreSaleRow
                {
                    Date = m.Transaction.TransactionDate, PartNumber = m.Part.PartNumber, PartName = m.Part.PartName,
                    Quantity = m.Transaction.Quantity, TyreSalePrice = m.Transaction.Quantity * m.Part.SellingPrice
                })
                .OrderBy(r => r.Date)
                .ToList();

        /// <summary>The stock movements of the range, cancellable (the window shows only that it finished).</summary>
        public Task GetCustomReportAsync(DateTime start, DateTime end, CancellationToken ct) => ActivityAsync(start, end, ct);

        /// <summary>
        /// Shared by the stock activity and custom reports. TotalValue is the quantity times the
        /// transaction's own unit cost.
        /// </summary>
        private static async Task<IReadOnlyList<StockActivityRow>> ActivityAsync(DateTime start, DateTime end, CancellationToken ct) =>
            (await MovementsAsync(start, end, ct))
                .Select(m => new StockActivityRow
                {
                    TransactionDate = m.Transaction.TransactionDate, PartNumber = m.Part.PartNumber, PartName = m.Part.PartName,
                    Type = m.Transaction.Type, Quantity = m.Transaction.Quantity, TotalValue = m.Transaction.Quantity * m.Transaction.UnitCost
                })
                .OrderBy(r => r.TransactionDate)
                .ToList();

        /// <summary>
        /// A null result from the inventory store becomes an empty list, so the reports return no
        /// rows instead of failing.
        /// </summary>
        private static async Task<List<InventoryPartSummaryDto>> PartsAsync() => await InventoryMemoryStore.Shared.GetAllAsync() ?? new();

        /// <summary>Stock transactions of the active parts dated from start to end (both days included).</summary>
        private static async Task<List<(StockTransactionDto Transaction, InventoryPartSummaryDto Part)>> MovementsAsync(DateTime start, DateTime end, CancellationToken ct = default)
        {
            // The dictionary is keyed by PartId, and ToDictionary throws if two parts share an id.
            // It serves both as the lookup for the join and as the list of parts whose history is
            // fetched.
            var parts = (await PartsAsync()).ToDictionary(p => p.PartId);
            // Whole days: start 3 March 14:00 and end 5 March 09:00 cover 3 March 00:00 up to, but
            // not including, 6 March 00:00.
            var from = start.Date;
            var to = end.Date.AddDays(1);
            var transactions = new List<StockTransactionDto>();
            // In cloud mode each part's full history is fetched with one sequential API call per
            // part and filtered by date only afterwards, in memory; locally the database filters
            // by date.
            if (CloudModeHelper.IsCloudApiMode())
            {
                using var api = new TenantApiClient();
                foreach (var partId in parts.Keys)
                {
                    transactions.AddRange(await api.GetStockHistoryAsync(partId, ct));
                }
            }
            else
            {
                await using var db = new WorkshopDbContext();
                transactions = await db.StockTransactions.AsNoTracking()
                    .Where(t => t.TransactionDate >= from && t.TransactionDate < to)
                    .Select(t => new StockTransactionDto { TransactionId = t.TransactionId, PartId = t.PartId, Type = t.Type, Quantity = t.Quantity, UnitCost = t.UnitCost, TransactionDate = t.TransactionDate })
                    .ToListAsync(ct);
            }

            // The date test is repeated for the cloud path. Transactions whose part is not in the
            // inventory list are dropped, so the parts lookup cannot fail.
            return transactions
                .Where(t => t.TransactionDate >= from && t.TransactionDate < to && parts.ContainsKey(t.PartId))
                .Select(t => (t, parts[t.PartId]))
                .ToList();
        }

        /// <summary>
        /// Copies the part's fields into a new instance of the derived row type, so the report can
        /// add its own figures without changing the stored part.
        /// </summary>
        private static T DtoCopy<T>(InventoryPartSummaryDto p) where T : InventoryPartSummaryDto, new() => new()
        {
            PartId = p.PartId, PartNumber = p.PartNumber, PartName = p.PartName, Category = p.Category, QuantityOnHand = p.QuantityOnHand,
            MinimumStockLevel = p.MinimumStockLevel, ReorderQuantity = p.ReorderQuantity, CostPrice = p.CostPrice, SellingPrice = p.SellingPrice,
            Location = p.Location, Supplier = p.Supplier, CreatedDate = p.CreatedDate, LastRestocked = p.LastRestocked
        };

        /// <summary>A grid's rows as text: a DataView's columns (its totals row only when asked) or a list's properties.</summary>
        private static (string[] Headers, List<string[]> Rows) ToTable(IEnumerable? source, bool includeTotals)
        {
            if (source is DataView view && view.Table != null)
            {
                var columns = view.Table.Columns.Cast<DataColumn>().Where(c => c.ColumnName != "IsSummary").ToArray();
                // A row is skipped only when includeTotals is false, the table has an IsSummary
                // column and that row's value is true; rows holding false or DBNull are kept, and
                // the IsSummary column itself is never output.
                var rows = view.Cast<DataRowView>()
                    .Where(r => includeTotals || !view.Table.Columns.Contains("IsSummary") || r["IsSummary"] is not true)
                    .Select(r => columns.Select(c => Convert.ToString(r[c.ColumnName]) ?? string.Empty).ToArray())
                    .ToList();
                return (columns.Select(c => c.ColumnName).ToArray(), rows);
            }

            // Any other source is read by reflection. The first item's runtime type gives the
            // headers, so every item must share that type. A null or empty source yields no
            // headers and no rows.
            var items = source?.Cast<object>().ToList() ?? new List<object>();
            var properties = items.FirstOrDefault()?.GetType().GetProperties() ?? [];
            return (properties.Select(p => p.Name).ToArray(),
                items.Select(item => properties.Select(p => Convert.ToString(p.GetValue(item)) ?? string.Empty).ToArray()).ToList());
        }
    }
}
