/*
 * Message about a customer, optionally tied to a work order. WorkOrderId is nullable so the
 * set-null delete rule can clear it. CreatedAt defaults to local time when the object is built.
 */
using System.ComponentModel.DataAnnotations;

namespace NorveVo.Core.Models;

public class CustomerNotification
{
    [Key]
    public int NotificationId { get; set; }
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public int? WorkOrderId { get; set; }
    public WorkOrder? WorkOrder { get; set; }
    public NotificationType NotificationType { get; set; }
    public NotificationStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
