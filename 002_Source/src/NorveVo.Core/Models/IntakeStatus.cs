/*
 * Intake states as fixed integers 0–2; explicit values survive member reordering.
 */
namespace NorveVo.Core.Models;

public enum IntakeStatus
{
    Pending = 0,
    Processed = 1,
    Cancelled = 2
}
