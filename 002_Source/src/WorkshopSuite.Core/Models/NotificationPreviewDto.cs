/*
 * One notification as listed for preview: the recipient's name and phone number, the related work
 * order number, the message text and when it was created.
 */
namespace WorkshopSuite.Models;

public sealed class NotificationPreviewDto
{
    public int NotificationId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string WorkOrderNumber { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
