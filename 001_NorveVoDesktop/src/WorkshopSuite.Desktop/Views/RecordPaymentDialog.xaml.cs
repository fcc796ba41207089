/*
 * Shows an invoice's total, paid amount and balance, then takes a payment amount, method,
 * reference and notes. The payment is recorded either through the tenant API or directly in the
 * local database. The amount defaults to the balance, and paying more than the balance needs
 * confirmation. In local mode the invoice is reloaded from the database, and the payment row plus
 * the invoice's new paid total and status are written in one save. Success closes the dialog with
 * DialogResult true.
 */
using System;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class RecordPaymentDialog : Window
    {
        private readonly Invoice _invoice;
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();

        public RecordPaymentDialog(Invoice invoice)
        {
            InitializeComponent();
            _invoice = invoice;
            LoadInvoiceInfo();
        }

        private void LoadInvoiceInfo()
        {
            // Values are formatted with the current culture. The amount box uses F2, so a balance
            // of 120.5 gives "120.50", which decimal.TryParse in RecordPayment_Click reads back
            // under the same culture.
            InvoiceInfoText.Text = $"Invoice: {_invoice.InvoiceNumber}";
            TotalText.Text = _invoice.TotalAmount.ToString("C");
            PaidText.Text = _invoice.AmountPaid.ToString("C");
            BalanceText.Text = _invoice.Balance.ToString("C");
            
            // Default amount to balance
            AmountBox.Text = _invoice.Balance.ToString("F2");
        }

        private async void RecordPayment_Click(object sender, RoutedEventArgs e)
        {
            // Validate amount
            if (!decimal.TryParse(AmountBox.Text, out decimal amount) || amount <= 0)
            {
                MessageBox.Show("Please enter a valid payment amount greater than 0.", 
                    "Invalid Amount", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The check uses the balance of the Invoice object passed in, not a fresh database
            // value. With a balance of 50, entering 60 asks for confirmation, and answering No
            // stops without recording anything.
            if (amount > _invoice.Balance)
            {
                var result = MessageBox.Show(
                    $"Payment amount (${amount:F2}) is greater than the balance due (${_invoice.Balance:F2}).\n\n" +
                    "Do you want to record this as an overpayment?",
                    "Overpayment Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.No)
                    return;
            }

            if (PaymentMethodCombo.SelectedItem == null)
            {
                MessageBox.Show("Please select a payment method.", 
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var recordButton = (UIElement)sender;
            recordButton.IsEnabled = false; // until this payment is recorded, so a second click cannot record it twice
            try
            {
                // The method comes from the selected ComboBoxItem's text, parsed case-sensitively
                // into the PaymentMethod enum. An item that is not a ComboBoxItem, or text that
                // names no member, throws and is reported by the catch below.
                var methodContent = ((System.Windows.Controls.ComboBoxItem)PaymentMethodCombo.SelectedItem).Content.ToString();
                var method = (PaymentMethod)Enum.Parse(typeof(PaymentMethod), methodContent);

                if (CloudModeHelper.IsCloudApiMode())
                {
                    var payment = new PaymentCreateDto
                    {
                        Amount = amount,
                        Method = method.ToString(),
                        PaymentDate = DateTime.Now,
                        Reference = string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim(),
                        Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim()
                    };

                    await _tenantApiClient.RecordInvoicePaymentAsync(_invoice.InvoiceId, payment);
                }
                else
                {
                    // A new context is created for each payment. The invoice is reloaded by id
                    // instead of using _invoice, so AmountPaid builds on the stored value.
                    using (var context = new WorkshopDbContext())
                    {
                        var invoice = await context.Invoices.FindAsync(_invoice.InvoiceId);
                        if (invoice == null)
                        {
                            MessageBox.Show("Invoice not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            // Returning here still runs the finally block, which re-enables the
                            // button, and the dialog stays open.
                            return;
                        }

                        var payment = new Payment
                        {
                            InvoiceId = invoice.InvoiceId,
                            Amount = amount,
                            Method = method,
                            PaymentDate = DateTime.Now,
                            ReferenceNumber = string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim(),
                            Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim()
                        };

                        context.Payments.Add(payment);

                        // Update invoice payment status
                        invoice.AmountPaid += amount;

                        // Status follows the new paid total. With a total of 200 and nothing paid,
                        // a payment of 80 gives PartiallyPaid, and a later 120 reaches 200 and
                        // gives Paid.
                        if (invoice.AmountPaid >= invoice.TotalAmount)
                        {
                            invoice.Status = InvoiceStatus.Paid;
                        }
                        else if (invoice.AmountPaid > 0)
                        {
                            invoice.Status = InvoiceStatus.PartiallyPaid;
                        }

                        // One save writes both the new Payment row and the invoice's changed paid
                        // total and status.
                        await context.SaveChangesAsync();
                    }
                }

                MessageBox.Show($"Payment of {amount:C} recorded successfully!", 
                    "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // DialogResult true tells the opener that a payment was recorded, whereas
                // Cancel_Click sets false.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error recording payment: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                recordButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
