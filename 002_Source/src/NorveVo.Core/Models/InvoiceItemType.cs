/*
 * Invoice line kinds coded 0–3; numbers stay fixed if members are reordered.
 */
namespace NorveVo.Core.Models;

public enum InvoiceItemType
{
    Part = 0,
    Labor = 1,
    Fee = 2,
    Discount = 3
}
