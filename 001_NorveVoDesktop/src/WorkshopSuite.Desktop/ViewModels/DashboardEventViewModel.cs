/*
 * Holds display data for dashboard events and for notification previews and items. Event values
 * can only be set at creation, while notification values stay settable. The display properties
 * format the stored time on every read, so 14:05 shows as "2:05 PM" in an English culture.
 * NotificationItemViewModel adds a channel type, "SMS" by default, and an email to the preview
 * fields.
 */
using System;

namespace WorkshopSuite.ViewModels
{
    public class DashboardEventViewModel
    {
        public string Icon { get; init; } = "⚡";
        public string Title { get; init; } = string.Empty;
        public string Details { get; init; } = string.Empty;
        public DateTime Timestamp { get; init; } = DateTime.Now;
        public string TimestampDisplay => Timestamp.ToString("h:mm tt");
        public string AccentColor { get; init; } = "#F59E0B";
    }

    public class NotificationPreviewViewModel
    {
        public int NotificationId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string WorkOrderNumber { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string CreatedDisplay => CreatedAt.ToString("MMM dd • h:mm tt");
    }

    public class NotificationItemViewModel : NotificationPreviewViewModel
    {
        public string NotificationType { get; set; } = "SMS";
        public string Email { get; set; } = string.Empty;
    }
}
