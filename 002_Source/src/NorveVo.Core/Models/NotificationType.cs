namespace NorveVo.Core.Models;

/// <summary>
/// Notification kinds coded 0–3; Both is its own value, not a combination of flags.
/// </summary>
public enum NotificationType
{
    SMS = 0,
    Email = 1,
    Both = 2,
    VehicleReady = 3
}
