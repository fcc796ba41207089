/*
 * Checks invoice output from start to finish. Each test seeds a customer, vehicle, work order and
 * invoice with a chosen number of part lines, then reloads the invoice with its related rows
 * through a second context and passes it to the PDF generator. One test reads the PDF back with
 * PdfPig and searches its words across pages. The other points the e-mail service at a loopback
 * port where nothing listens and expects a false result.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using UglyToad.PdfPig;
using WorkshopSuite.Services;

namespace NorveVo.Core.Tests;

public class InvoiceDocumentTests
{
    private static async Task<Invoice> SeedAndLoadInvoiceAsync(int lines)
    {
        int invoiceId;
        using (var seed = TestAppData.FreshDatabase())
        {
            var customer = new Customer { FirstName = "Ann", LastName = "Lee", FullName = "Ann Lee", PhoneNumber = "5551234567", Email = "ann@example.com", IsActive = true };
            var vehicle = new Vehicle { Customer = customer, Make = "Honda", Model = "Civic", Year = 2018, VIN = "2HGFC2F59JH000001", LicensePlate = "ABC123" };
            var workOrder = new WorkOrder { Customer = customer, Vehicle = vehicle, WorkOrderNumber = "WO-2025-0001", CreatedDate = DateTime.Now };
            // Money fields scale with the line count: 60 lines give a subtotal of 6000, tax of 300
            // and a total of 6300, while the single 50 payment stays fixed.
            var invoice = new Invoice
            {
                Customer = customer, WorkOrder = workOrder, InvoiceNumber = "INV-00042", InvoiceDate = DateTime.Today,
                SubTotal = 100m * lines, TaxRate = 0.05m, TaxAmount = 5m * lines, TotalAmount = 105m * lines, AmountPaid = 50m
            };
            for (var i = 1; i <= lines; i++)
            {
                invoice.InvoiceItems.Add(new InvoiceItem { ItemType = InvoiceItemType.Part, Description = $"Brake pad set {i}", Quantity = 1, UnitPrice = 100m });
            }

            invoice.Payments.Add(new Payment { Amount = 50m, Method = PaymentMethod.Cash, PaymentDate = DateTime.Today });
            seed.Invoices.Add(invoice);
            seed.SaveChanges();
            invoiceId = invoice.InvoiceId;
        }

        // As InvoiceManagement loads an invoice for printing and e-mailing
        using var context = new WorkshopDbContext();
        // Loading through a fresh context with explicit includes means the generator sees only
        // what this query loads, not entities still tracked from seeding.
        return await context.Invoices
            .Include(i => i.Customer)
            .Include(i => i.WorkOrder)
            .ThenInclude(w => w.Vehicle)
            .Include(i => i.InvoiceItems)
            .Include(i => i.Payments)
            .FirstAsync(i => i.InvoiceId == invoiceId);
    }

    [Fact]
    public async Task PrintInvoice_WritesPdfWithItsPagesAndNumber()
    {
        // Sixty lines are expected to overflow the first page, which the page-count assertion
        // relies on.
        var invoice = await SeedAndLoadInvoiceAsync(lines: 60);
        var path = Path.Combine(TestAppData.Root, "invoice.pdf");

        InvoicePdfGenerator.GenerateInvoicePdf(invoice, new CompanySettings { CompanyName = "Lee Auto Works", Phone = "555-0100" }, path);

        using var pdf = PdfDocument.Open(path);
        Assert.True(pdf.NumberOfPages > 1);
        var firstPage = string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text));
        Assert.Contains("INV-00042", firstPage);
        Assert.Contains("Lee Auto Works", firstPage);
        var allPages = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        Assert.Contains("Brake pad set 60", allPages);
        // The footer is checked against the actual page count, so a 3-page file must contain "Page
        // 3 / 3".
        Assert.Contains($"Page {pdf.NumberOfPages} / {pdf.NumberOfPages}", allPages);
    }

    [Fact]
    public async Task EmailInvoice_WithNoSmtpServerAnswering_ReturnsFalse()
    {
        var invoice = await SeedAndLoadInvoiceAsync(lines: 1);
        var pdfPath = Path.Combine(TestAppData.Root, "invoice-email.pdf");
        // Company settings are null here, and the generator is still expected to write the
        // attachment file.
        InvoicePdfGenerator.GenerateInvoicePdf(invoice, null, pdfPath);

        // Port 0 lets the OS pick a free loopback port, and stopping the listener at once leaves
        // nothing answering on it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var settings = new CompanySettings { CompanyName = "Lee Auto Works", SmtpServer = "127.0.0.1", SmtpPort = port, SmtpUseSsl = false, SmtpFromEmail = "shop@example.com" };

        // The failed connection is expected to come back as false rather than as an exception.
        Assert.False(await EmailService.SendInvoiceEmail(invoice, settings, pdfPath));
        File.Delete(pdfPath);
    }
}
