/*
 * Plain data holders for the view layer: InvoiceListItem carries one invoice's display fields, and
 * WorkOrderLookup pairs a work order id with its number. Neither type computes anything, so
 * Balance, Status and IsOverdue hold only what callers set.
 */
using System;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    #region Helper Classes

    public class InvoiceListItem
    {
        public int InvoiceId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string CustomerName { get; set; }
        public int WorkOrderId { get; set; }
        public string WorkOrderNumber { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Balance { get; set; }
        public InvoiceStatus Status { get; set; }
        public bool IsOverdue { get; set; }
    }

    internal sealed class WorkOrderLookup
    {
        public int WorkOrderId { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so binding or text use needs no null check.
        /// </summary>
        public string WorkOrderNumber { get; set; } = string.Empty;
    }

    #endregion
}
