/*
 * Invoice for exactly one work order and customer, holding stored money totals and its items and
 * payments. Balance and IsOverdue are worked out in memory and are not columns.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NorveVo.Core.Models;

public class Invoice
{
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public InvoiceStatus Status { get; set; }
    public decimal SubTotal { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AmountPaid { get; set; }
    public string? PaymentTerms { get; set; }
    public string? Notes { get; set; }
    public int WorkOrderId { get; set; }
    public WorkOrder WorkOrder { get; set; } = null!;
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    public ICollection<InvoiceItem> InvoiceItems { get; set; } = new List<InvoiceItem>();
    public ICollection<Payment> Payments { get; set; } = new List<Payment>();

    /// <summary>
    /// For example, a total of 150 with 100 paid gives 50; an overpaid invoice gives a negative
    /// balance.
    /// </summary>
    [NotMapped]
    public decimal Balance => TotalAmount - AmountPaid;

    /// <summary>
    /// Only dates are compared, so an invoice due today is not yet overdue but one due yesterday
    /// is, unless it is Paid or Cancelled; no due date means never overdue.
    /// </summary>
    [NotMapped]
    public bool IsOverdue => DueDate.HasValue && DueDate.Value.Date < DateTime.Today
        && Status != InvoiceStatus.Paid && Status != InvoiceStatus.Cancelled;
}
