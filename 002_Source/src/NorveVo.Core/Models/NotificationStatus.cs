namespace NorveVo.Core.Models;

/// <summary>
/// Notification states coded 0–4, each number pinned so reordering changes no value.
/// </summary>
public enum NotificationStatus
{
    Pending = 0,
    Sent = 1,
    Failed = 2,
    Delivered = 3,
    Cancelled = 4
}
