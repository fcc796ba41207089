/*
 * Builds one invoice e-mail with a PDF attachment and sends it over SMTP. The server, port, SSL
 * setting, sender and credentials all come from CompanySettings. Any exception thrown along the
 * way, from a blank address to a refused connection, is caught. It is reported only as a false
 * return, so the caller learns nothing of the cause.
 */
using System.Net;
using System.Net.Mail;
using NorveVo.Core.Models;

namespace WorkshopSuite.Services;

/// <summary>
/// Sends invoices by e-mail through the SMTP server set in the company settings.
/// </summary>
public static class EmailService
{
    public static async Task<bool> SendInvoiceEmail(Invoice invoice, CompanySettings companySettings, string pdfAttachmentPath)
    {
        try
        {
            // Uses the SMTP username as the sender when no from-address is set. If both are blank,
            // MailAddress throws and the method returns false.
            var from = string.IsNullOrWhiteSpace(companySettings.SmtpFromEmail) ? companySettings.SmtpUsername : companySettings.SmtpFromEmail;
            // A blank or whitespace company name falls back to NorveVo in the sender name, the
            // subject and the sign-off.
            var companyName = string.IsNullOrWhiteSpace(companySettings.CompanyName) ? "NorveVo" : companySettings.CompanyName;

            // The customer's Email is passed straight to MailAddress. A missing or malformed
            // address throws here and ends in a false return.
            using var message = new MailMessage(new MailAddress(from!, companyName), new MailAddress(invoice.Customer.Email!))
            {
                Subject = $"Invoice {invoice.InvoiceNumber} from {companyName}",
                Body = $"Dear {invoice.Customer.FullName},\n\n" +
                       $"Please find attached invoice {invoice.InvoiceNumber} dated {invoice.InvoiceDate:yyyy-MM-dd}.\n" +
                       $"Total: {invoice.TotalAmount:C}\nBalance due: {invoice.Balance:C}\n\n" +
                       $"Thank you for your business.\n{companyName}"
            };
            // Attachment opens the file at this path, so the PDF must already exist. Disposing the
            // message at the end of the method releases the file.
            message.Attachments.Add(new Attachment(pdfAttachmentPath, "application/pdf"));

            using var client = new SmtpClient(companySettings.SmtpServer, companySettings.SmtpPort)
            {
                EnableSsl = companySettings.SmtpUseSsl
            };
            // Credentials are set only when a username is given. Otherwise the server is contacted
            // without logging in.
            if (!string.IsNullOrWhiteSpace(companySettings.SmtpUsername))
            {
                client.Credentials = new NetworkCredential(companySettings.SmtpUsername, companySettings.SmtpPassword);
            }

            await client.SendMailAsync(message);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
