/*
 * Renders one invoice entity into a single A4 PDF file with QuestPDF. The layout runs: a header
 * with the company block and invoice facts, bill-to and vehicle lines, the item table, totals, an
 * optional payments table, payment terms and notes, and a footer with page numbers. Company
 * settings may be null, in which case each company field falls back to a default or is left out.
 * Customer and WorkOrder may also be null. The InvoiceItems and Payments collections are used
 * directly, so they must be loaded. HeaderCell and BodyCell are the cell styles shared by both
 * tables.
 */
using NorveVo.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WorkshopSuite.Services;

/// <summary>
/// Writes an invoice as a PDF: what InvoiceViewDialog shows on screen.
/// </summary>
public static class InvoicePdfGenerator
{
    public static void GenerateInvoicePdf(Invoice invoice, CompanySettings? companySettings, string outputPath)
    {
        // Sets the library's process-wide license choice. QuestPDF requires one before it will
        // generate a document.
        QuestPDF.Settings.License = LicenseType.Community;

        byte[]? logoBytes = null;
        // A logo that is not valid Base64 is dropped instead of failing the whole invoice. The
        // header then starts with the company text.
        if (!string.IsNullOrEmpty(companySettings?.LogoBase64))
        {
            try { logoBytes = Convert.FromBase64String(companySettings.LogoBase64); }
            catch (FormatException) { logoBytes = null; }
        }

        var customer = invoice.Customer;
        // Null when the invoice has no work order or the work order has no vehicle. The vehicle
        // line is then omitted.
        var vehicle = invoice.WorkOrder?.Vehicle;

        // The layout is only described in these nested callbacks. Nothing is rendered until
        // GeneratePdf at the end writes it to outputPath, replacing any file already there.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // 36 points, which is half an inch, on every side.
                page.Margin(36);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().PaddingBottom(12).Row(row =>
                {
                    // The 60-point square logo and a 12-point gap are added only when a logo was
                    // decoded. Without them, the company text starts at the left edge.
                    if (logoBytes != null)
                    {
                        row.ConstantItem(60).Height(60).Image(logoBytes).FitArea();
                        row.ConstantItem(12);
                    }

                    // Takes whatever width is left after the optional logo and the fixed 180-point
                    // invoice block on the right.
                    row.RelativeItem().Column(col =>
                    {
                        // Null settings or a null name print NorveVo, but an empty name prints as
                        // empty, unlike the whitespace check in EmailService.
                        col.Item().Text(companySettings?.CompanyName ?? "NorveVo").FontSize(16).SemiBold().FontColor(Colors.Blue.Darken3);
                        if (!string.IsNullOrWhiteSpace(companySettings?.Address))
                        {
                            col.Item().Text(companySettings.Address);
                        }

                        // Joins only the non-blank parts with single spaces, so a city and
                        // province without a postal code give "<city> <province>". If all three
                        // are blank, the line is skipped.
                        var cityLine = string.Join(" ", new[] { companySettings?.City, companySettings?.Province, companySettings?.PostalCode }
                            .Where(s => !string.IsNullOrWhiteSpace(s)));
                        if (cityLine.Length > 0)
                        {
                            col.Item().Text(cityLine);
                        }

                        if (!string.IsNullOrWhiteSpace(companySettings?.Phone))
                        {
                            col.Item().Text($"Phone: {companySettings.Phone}");
                        }

                        if (!string.IsNullOrWhiteSpace(companySettings?.GstHstRegistrationNumber))
                        {
                            col.Item().Text($"GST/HST Reg. No.: {companySettings.GstHstRegistrationNumber}");
                        }
                    });

                    row.ConstantItem(180).Column(col =>
                    {
                        col.Item().AlignRight().Text("INVOICE").FontSize(20).Bold().FontColor(Colors.Orange.Darken2);
                        col.Item().AlignRight().Text(invoice.InvoiceNumber).FontSize(12).SemiBold();
                        col.Item().AlignRight().Text($"Date: {invoice.InvoiceDate:yyyy-MM-dd}");
                        // A missing due date prints as N/A.
                        col.Item().AlignRight().Text($"Due: {invoice.DueDate?.ToString("yyyy-MM-dd") ?? "N/A"}");
                        // Without a work order, the label is followed by nothing.
                        col.Item().AlignRight().Text($"Work Order: {invoice.WorkOrder?.WorkOrderNumber}");
                        col.Item().AlignRight().Text($"Status: {invoice.Status}");
                    });
                });

                page.Content().Column(col =>
                {
                    col.Item().Text("Bill To").SemiBold().FontColor(Colors.Grey.Medium);
                    col.Item().Text(customer?.FullName ?? string.Empty).FontSize(12).SemiBold();
                    // Printed only when the street address is set. City, province and postal code
                    // are then inserted as they are, so a blank one leaves its comma or space
                    // behind.
                    if (!string.IsNullOrEmpty(customer?.Address))
                    {
                        col.Item().Text($"{customer.Address}, {customer.City}, {customer.Province} {customer.PostalCode}");
                    }

                    // The phone and e-mail lines are added even when missing, as empty lines.
                    col.Item().Text(customer?.PhoneNumber ?? string.Empty);
                    col.Item().PaddingBottom(10).Text(customer?.Email ?? string.Empty);

                    if (vehicle != null)
                    {
                        col.Item().PaddingBottom(10).Text($"Vehicle: {vehicle.Year} {vehicle.Make} {vehicle.Model} | VIN: {vehicle.VIN} | License: {vehicle.LicensePlate}");
                    }

                    col.Item().Table(table =>
                    {
                        // Six columns. Description gets three shares of the free width and type
                        // gets one. Quantity, unit price, discount and line total have fixed
                        // widths of 40, 70, 70 and 80 points.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn();
                            columns.ConstantColumn(40);
                            columns.ConstantColumn(70);
                            columns.ConstantColumn(70);
                            columns.ConstantColumn(80);
                        });

                        // The header row repeats at the top of each page the table runs onto.
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("Description");
                            header.Cell().Element(HeaderCell).Text("Type");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Qty");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Unit Price");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Discount");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Line Total");
                        });

                        // Each item adds exactly one cell per column, in the column order above.
                        // The table fills rows by that count, so an extra or missing cell would
                        // shift every later row.
                        foreach (var item in invoice.InvoiceItems)
                        {
                            table.Cell().Element(BodyCell).Text(item.Description);
                            table.Cell().Element(BodyCell).Text(item.ItemType.ToString());
                            // Quantity uses default number formatting. The money columns use the
                            // current culture's currency format.
                            table.Cell().Element(BodyCell).AlignRight().Text(item.Quantity.ToString());
                            table.Cell().Element(BodyCell).AlignRight().Text(item.UnitPrice.ToString("C"));
                            table.Cell().Element(BodyCell).AlignRight().Text(item.Discount.ToString("C"));
                            table.Cell().Element(BodyCell).AlignRight().Text(item.LineTotal.ToString("C"));
                        }
                    });

                    col.Item().Height(10);
                    // These totals are printed as stored on the invoice, not recomputed from the
                    // item rows above.
                    col.Item().AlignRight().Text($"Subtotal: {invoice.SubTotal:C}");
                    // Rates are fractions, printed times 100 with one decimal place, so 0.13 shows
                    // as 13.0%.
                    col.Item().AlignRight().Text($"Tax ({invoice.TaxRate * 100:F1}%): {invoice.TaxAmount:C}");
                    col.Item().AlignRight().Text($"Discount ({invoice.DiscountRate * 100:F1}%): {invoice.DiscountAmount:C}");
                    col.Item().AlignRight().Text($"Total: {invoice.TotalAmount:C}").FontSize(12).Bold();
                    col.Item().AlignRight().Text($"Amount Paid: {invoice.AmountPaid:C}");
                    col.Item().AlignRight().PaddingBottom(10).Text($"Balance Due: {invoice.Balance:C}").FontSize(12).SemiBold().FontColor(Colors.Blue.Darken3);

                    // The payments heading, table and trailing gap appear only when at least one
                    // payment exists.
                    if (invoice.Payments.Count > 0)
                    {
                        col.Item().PaddingBottom(4).Text("Payments").SemiBold();
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(90);
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.ConstantColumn(90);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCell).Text("Date");
                                header.Cell().Element(HeaderCell).Text("Method");
                                header.Cell().Element(HeaderCell).Text("Reference");
                                header.Cell().Element(HeaderCell).AlignRight().Text("Amount");
                            });

                            // Sorted by date only for printing; the invoice's collection keeps its
                            // own order.
                            foreach (var payment in invoice.Payments.OrderBy(p => p.PaymentDate))
                            {
                                table.Cell().Element(BodyCell).Text(payment.PaymentDate.ToString("yyyy-MM-dd"));
                                table.Cell().Element(BodyCell).Text(payment.Method.ToString());
                                table.Cell().Element(BodyCell).Text(payment.ReferenceNumber ?? string.Empty);
                                table.Cell().Element(BodyCell).AlignRight().Text(payment.Amount.ToString("C"));
                            }
                        });
                        col.Item().Height(10);
                    }

                    // Null or empty terms print the default Net 30 text.
                    col.Item().Text(string.IsNullOrEmpty(invoice.PaymentTerms)
                        ? "Payment Terms: Net 30 days"
                        : $"Payment Terms: {invoice.PaymentTerms}");

                    // Notes are printed only when present.
                    if (!string.IsNullOrEmpty(invoice.Notes))
                    {
                        col.Item().Text($"Notes: {invoice.Notes}");
                    }
                });

                // Shown on every page, for example "<invoice number> • Page 2 / 3". QuestPDF fills
                // in the page numbers when it lays out the document.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span($"{invoice.InvoiceNumber} • Page ");
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });
            });
        })
        .GeneratePdf(outputPath);
    }

    /// <summary>
    /// Style for table header cells: semibold text on light grey with 4 points of padding. Element
    /// applies it by passing the cell's container through this method.
    /// </summary>
    private static IContainer HeaderCell(IContainer container) =>
        container.DefaultTextStyle(x => x.SemiBold()).Background(Colors.Grey.Lighten2).Padding(4);

    /// <summary>
    /// Body cells get 3 points of padding above and below and a thin grey rule under each row.
    /// </summary>
    private static IContainer BodyCell(IContainer container) =>
        container.PaddingVertical(3).BorderBottom(1).BorderColor(Colors.Grey.Lighten2);
}
