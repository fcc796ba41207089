namespace NorveVo.Core.Models;

/// <summary>
/// Payment methods coded 0–5, each value pinned explicitly against member reordering.
/// </summary>
public enum PaymentMethod
{
    Cash = 0,
    DebitCard = 1,
    CreditCard = 2,
    ETransfer = 3,
    Cheque = 4,
    Other = 5
}
