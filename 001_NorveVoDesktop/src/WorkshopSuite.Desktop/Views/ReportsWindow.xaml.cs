using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using WorkshopSuite.Desktop.ViewModels;
using WorkshopSuite.Desktop.Views.Tabs;
using WorkshopSuite.Models;
using NorveVo.Desktop.Services;

namespace WorkshopSuite.Views;

public partial class ReportsWindow : Window
{

    #region Customer Reports

    #region Customer Reports - CRM Data Visualization



    #endregion

    #endregion

    #region Profitability Approximations

    #region Time Tracking & Technician Performance Dashboard

    #endregion

    private sealed record RepeatCustomerRow
    {
        public string CustomerName { get; init; } = "";
        public decimal TotalSpent { get; init; }
        public int VisitCount { get; init; }
        public DateTime? FirstVisit { get; init; }
        public DateTime? LastVisit { get; init; }
    }

    private sealed record AtRiskCustomerRow
    {
        public string CustomerName { get; init; } = "";
        public decimal TotalSpent { get; init; }
        public int VisitCount { get; init; }
        public DateTime? FirstVisit { get; init; }
        public DateTime? LastVisit { get; init; }
    }

    #endregion
}
