/*
 * One status change of a work order, recording the old and new status and the staff member who
 * made it.
 */
namespace NorveVo.Core.Models;

public class WorkOrderStatusHistory
{
    public int WorkOrderStatusHistoryId { get; set; }
    public int WorkOrderId { get; set; }
    public WorkOrderStatus OldStatus { get; set; }
    public WorkOrderStatus NewStatus { get; set; }
    public DateTime ChangedAt { get; set; }
    public int ChangedByStaffId { get; set; }
    public string? Notes { get; set; }
}
