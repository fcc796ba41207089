namespace NorveVo.Core.Models;

/// <summary>
/// Eight work-order states coded 0–7; explicit values keep each state's number fixed.
/// </summary>
public enum WorkOrderStatus
{
    Pending = 0,
    Booked = 1,
    InProgress = 2,
    AwaitingParts = 3,
    AwaitingApproval = 4,
    Ready = 5,
    Completed = 6,
    Cancelled = 7
}
