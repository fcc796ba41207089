/*
 * Holds display data for work order summaries and inventory alerts. StatusColor maps the Status
 * text to a hex colour on each read and matches case-sensitively. So "Ready" gives #10B981, but
 * "ready", an empty status or any unlisted one gives #9CA3AF. InventoryAlertViewModel creates its
 * three brushes from fixed RGB values for each new instance, and callers can replace them.
 */
using System;
using System.Windows.Media;

namespace WorkshopSuite.ViewModels
{
    public class WorkOrderSummaryViewModel
    {
        public int WorkOrderId { get; set; }
        public string WorkOrderNumber { get; set; } = string.Empty;
        public string VehicleInfo { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; }
        public string CreatedDisplay => CreatedDate.ToString("MMM dd • h:mm tt");
        public string Status { get; set; } = string.Empty;
        public string StatusColor => Status switch
        {
            "Ready" => "#10B981",
            "InProgress" => "#3B82F6",
            "AwaitingParts" => "#FBBF24",
            "AwaitingApproval" => "#F97316",
            _ => "#9CA3AF"
        };
    }

    public class InventoryAlertViewModel
    {
        public string Title { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public string Severity { get; set; } = "warning";
        public string Icon { get; set; } = "!";
        public Brush Background { get; set; } = new SolidColorBrush(Color.FromRgb(254, 226, 226));
        public Brush Border { get; set; } = new SolidColorBrush(Color.FromRgb(252, 165, 165));
        public Brush Foreground { get; set; } = new SolidColorBrush(Color.FromRgb(153, 27, 27));
    }
}
