namespace NorveVo.Core.Models;

/// <summary>
/// Five transaction kinds coded 0–4, with an explicit value pinned on each member.
/// </summary>
public enum TransactionType
{
    Purchase = 0,
    Sale = 1,
    Adjustment = 2,
    Return = 3,
    Damaged = 4
}
