/*
 * Fills a read-only invoice window from an Invoice object passed in by the caller, plus the
 * company settings read from the database. The constructor starts the asynchronous load. After the
 * settings query completes, the load fills the company header, the invoice header, customer and
 * vehicle details, the item and payment grids, the totals and the terms. The close handler only
 * dismisses the window.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class InvoiceViewDialog : Window
    {
        private readonly Invoice _invoice;

        /// <summary>
        /// LoadInvoiceData is async void and is not awaited, so the window is built and returned
        /// before any field is filled.
        /// </summary>
        public InvoiceViewDialog(Invoice invoice)
        {
            InitializeComponent();
            _invoice = invoice;
            LoadInvoiceData();
        }

        private async void LoadInvoiceData()
        {
            // The context is used only for the company settings query. The invoice's Customer,
            // WorkOrder, WorkOrder.Vehicle and item data come from the passed object, so the
            // caller must have loaded them, since they are dereferenced without null checks.
            using var context = new WorkshopDbContext();
            {

            // Load company info
            var company = await context.CompanySettings.FirstOrDefaultAsync();
            // With no settings row, the company fields, GST line and logo keep whatever the XAML
            // declares.
            if (company != null)
            {
                CompanyNameText.Text = company.CompanyName;
                // Each missing address or phone part falls back to fixed text, so the header never
                // shows blanks.
                CompanyAddressText.Text = company.Address ?? "123 Workshop Street";
                CompanyCityText.Text = $"{company.City ?? "Sample City"}, {company.Province ?? "AB"} {company.PostalCode ?? "A1A 1A1"}";
                CompanyPhoneText.Text = $"Phone: {company.Phone ?? "(555) 555-0100"}";

                // The GST/HST line is only made visible when a number exists. Otherwise its
                // visibility is left as declared.
                if (!string.IsNullOrWhiteSpace(company.GstHstRegistrationNumber))
                {
                    CompanyGstHstText.Text = $"GST/HST Reg. No.: {company.GstHstRegistrationNumber}";
                    CompanyGstHstText.Visibility = Visibility.Visible;
                }

                // Load logo if exists
                if (!string.IsNullOrEmpty(company.LogoBase64))
                {
                    try
                    {
                        byte[] logoBytes = Convert.FromBase64String(company.LogoBase64);
                        using var ms = new MemoryStream(logoBytes);
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the MemoryStream can
                        // be disposed at the end of this block. Freeze then makes the bitmap
                        // immutable.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        CompanyLogoImage.Source = bitmap;
                        CompanyLogoImage.Visibility = Visibility.Visible;
                    }
                    catch
                    {
                        // Bad Base64 or undecodable image data hides the logo instead of failing
                        // the dialog.
                        CompanyLogoImage.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    CompanyLogoImage.Visibility = Visibility.Collapsed;
                }
            }

            // Invoice header
            InvoiceNumberText.Text = _invoice.InvoiceNumber;
            InvoiceDateText.Text = $"{_invoice.InvoiceDate:yyyy-MM-dd}";
            // A null due date shows "N/A". Both dates use the yyyy-MM-dd pattern.
            DueDateText.Text = _invoice.DueDate?.ToString("yyyy-MM-dd") ?? "N/A";
            WorkOrderText.Text = _invoice.WorkOrder.WorkOrderNumber;
            StatusText.Text = _invoice.Status.ToString();

            // Color status
            StatusText.Foreground = _invoice.Status switch
            {
                InvoiceStatus.Paid => System.Windows.Media.Brushes.Green,
                InvoiceStatus.Overdue => System.Windows.Media.Brushes.Red,
                InvoiceStatus.PartiallyPaid => System.Windows.Media.Brushes.Orange,
                _ => System.Windows.Media.Brushes.Gray
            };

            // Customer info
            CustomerNameText.Text = _invoice.Customer.FullName;
            // City, province and postal code are only shown when a street address exists.
            // Otherwise the line is blank.
            CustomerAddressText.Text = !string.IsNullOrEmpty(_invoice.Customer.Address)
                ? $"{_invoice.Customer.Address}, {_invoice.Customer.City}, {_invoice.Customer.Province} {_invoice.Customer.PostalCode}"
                : "";
            CustomerPhoneText.Text = _invoice.Customer.PhoneNumber;
            CustomerEmailText.Text = _invoice.Customer.Email;

            // Vehicle info
            VehicleInfoText.Text = $"{_invoice.WorkOrder.Vehicle.Year} {_invoice.WorkOrder.Vehicle.Make} {_invoice.WorkOrder.Vehicle.Model} | " +
                                   $"VIN: {_invoice.WorkOrder.Vehicle.VIN} | " +
                                   $"License: {_invoice.WorkOrder.Vehicle.LicensePlate}";

            // Invoice items
            ItemsGrid.ItemsSource = _invoice.InvoiceItems;

            // Totals
            SubtotalText.Text = _invoice.SubTotal.ToString("C");
            // Rates are stored as fractions. For example, a TaxRate of 0.05 becomes 5.0 and
            // renders "Tax (5.0%):".
            TaxLabelText.Text = $"Tax ({_invoice.TaxRate * 100:F1}%):";
            TaxText.Text = _invoice.TaxAmount.ToString("C");
            DiscountLabelText.Text = $"Discount ({_invoice.DiscountRate * 100:F1}%):";
            DiscountText.Text = _invoice.DiscountAmount.ToString("C");
            TotalText.Text = _invoice.TotalAmount.ToString("C");
            AmountPaidText.Text = _invoice.AmountPaid.ToString("C");
            BalanceText.Text = _invoice.Balance.ToString("C");

            // Payments
            if (_invoice.Payments != null && _invoice.Payments.Any())
            {
                // The payment panel is only shown when at least one payment exists. Otherwise it
                // keeps its declared visibility.
                PaymentHistoryPanel.Visibility = Visibility.Visible;
                PaymentsGrid.ItemsSource = _invoice.Payments;
            }

            // Terms and notes
            PaymentTermsText.Text = string.IsNullOrEmpty(_invoice.PaymentTerms)
                ? "Payment Terms: Net 30 days"
                : $"Payment Terms: {_invoice.PaymentTerms}";

            // Empty notes leave NotesText as declared rather than showing a bare "Notes:" label.
            if (!string.IsNullOrEmpty(_invoice.Notes))
            {
                NotesText.Text = $"Notes: {_invoice.Notes}";
            }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
