// Stand-in for the realtime hub (/workshophub): server-to-client events only.
using Microsoft.AspNetCore.SignalR;
using NorveVo.Core.Models;

namespace WorkshopServer;

public sealed class WorkshopHub : Hub
{
}

internal static class Realtime
{
    public static Task WorkOrderStatusChanged(IHubContext<WorkshopHub> hub, WorkOrder workOrder) =>
        hub.Clients.All.SendAsync("WorkOrderStatusChanged", new
        {
            status = workOrder.Status.ToString(),
            workOrderNumber = workOrder.WorkOrderNumber,
            customerName = workOrder.Customer?.FullName ?? string.Empty
        });

    public static Task NewNotificationPending(IHubContext<WorkshopHub> hub, CustomerNotification notification, string customerName, string workOrderNumber) =>
        hub.Clients.All.SendAsync("NewNotificationPending", new
        {
            notificationId = notification.NotificationId,
            customerName,
            workOrderNumber,
            message = notification.Message,
            phoneNumber = notification.PhoneNumber ?? string.Empty,
            createdAt = notification.CreatedAt.ToString("o")
        });

    public static Task NotificationStatusChanged(IHubContext<WorkshopHub> hub, CustomerNotification notification) =>
        hub.Clients.All.SendAsync("NotificationStatusChanged", new
        {
            status = notification.Status.ToString(),
            workOrderNumber = notification.WorkOrder?.WorkOrderNumber ?? string.Empty,
            notificationId = notification.NotificationId
        });
}
