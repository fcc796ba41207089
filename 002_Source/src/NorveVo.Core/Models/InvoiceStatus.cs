/*
 * Six invoice states coded 0–5, pinned explicitly so each name keeps its value.
 */
namespace NorveVo.Core.Models;

public enum InvoiceStatus
{
    Draft = 0,
    Sent = 1,
    Paid = 2,
    PartiallyPaid = 3,
    Overdue = 4,
    Cancelled = 5
}
