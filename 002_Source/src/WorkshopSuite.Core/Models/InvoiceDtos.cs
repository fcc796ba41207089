/*
 * Data shapes for invoices: a list row, the full detail with line items and payments, items and
 * payments as read, and the inputs for creating or editing an invoice and recording a payment. The
 * read shapes carry Status and ItemType as enums, while the upsert inputs carry them as strings.
 * Those strings have to be parsed into the enums before they can be stored. All money and rate
 * values are decimal.
 */
using NorveVo.Core.Models;

namespace WorkshopSuite.Models;

public sealed class InvoiceSummaryDto
{
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int WorkOrderId { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// DtoMapping.InvoiceSummary copies this as-is from the entity's Balance. Nothing here
    /// recomputes it from TotalAmount and AmountPaid.
    /// </summary>
    public decimal Balance { get; set; }
    public InvoiceStatus Status { get; set; }
    public bool IsOverdue { get; set; }
}

public sealed class InvoiceDetailDto
{
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public InvoiceStatus Status { get; set; }
    public decimal SubTotal { get; set; }
    /// <summary>
    /// InvoicePdfGenerator treats the invoice entity's rates as fractions, printing 0.13 as 13.0%.
    /// This shape carries both each rate and its resulting amount.
    /// </summary>
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AmountPaid { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerEmail { get; set; }
    public string? CustomerPhone { get; set; }
    public int WorkOrderId { get; set; }
    public string WorkOrderNumber { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty rather than null, so an invoice with no lines or no payments can be
    /// enumerated directly.
    /// </summary>
    public List<InvoiceItemDto> Items { get; set; } = new();
    public List<PaymentDto> Payments { get; set; } = new();
}

public sealed class InvoiceItemDto
{
    public int InvoiceItemId { get; set; }
    public InvoiceItemType ItemType { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// A per-line money amount. The PDF prints the entity's line Discount as currency beside a
    /// separate LineTotal.
    /// </summary>
    public decimal Discount { get; set; }
}

public sealed class PaymentDto
{
    public int PaymentId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Plain text here. The PDF prints the payment entity's Method through ToString.
    /// </summary>
    public string Method { get; set; } = string.Empty;
    public DateTime PaymentDate { get; set; }
    public string? ReferenceNumber { get; set; }
}

public sealed class InvoiceUpsertDto
{
    public int WorkOrderId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// Text here, unlike InvoiceSummaryDto and InvoiceDetailDto, which use the InvoiceStatus enum.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public decimal TaxRate { get; set; }
    public decimal DiscountRate { get; set; }
    public string? Notes { get; set; }
    public string? PaymentTerms { get; set; }
    public List<InvoiceItemUpsertDto> Items { get; set; } = new();
}

public sealed class InvoiceItemUpsertDto
{
    /// <summary>
    /// Text here, while InvoiceItemDto carries the InvoiceItemType enum.
    /// </summary>
    public string ItemType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
}

public sealed class PaymentCreateDto
{
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public DateTime PaymentDate { get; set; }
    /// <summary>
    /// Named Reference, while PaymentDto and the payment entity use ReferenceNumber. A mapping has
    /// to copy it across by hand.
    /// </summary>
    public string? Reference { get; set; }
    public string? Notes { get; set; }
}
