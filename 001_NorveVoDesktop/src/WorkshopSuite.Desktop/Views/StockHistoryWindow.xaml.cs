/*
 * Shows the stock movement history of one inventory part in a window. The constructor stores the
 * part and starts loading. Loading reads from the tenant API in cloud mode or from the local
 * database otherwise, turns both into one StockTransaction list sorted newest first, binds it to
 * the grid and shows added and removed totals. A load error is shown in a message box instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    public partial class StockHistoryWindow : Window
    {
        private readonly InventoryPart _part;
        private readonly TenantApiClient _tenantApiClient = new();

        public StockHistoryWindow(InventoryPart part)
        {
            InitializeComponent();
            _part = part;
            // LoadHistory is not awaited, so the part labels are filled before the constructor
            // returns while the transactions arrive later.
            LoadHistory();
        }

        private async void LoadHistory()
        {
            // Because nothing awaits this async void method, the catch below is the only place its
            // errors are handled.
            try
            {
                PartInfoText.Text = $"{_part.PartNumber} - {_part.PartName}";
                CurrentStockText.Text = _part.QuantityOnHand.ToString();

                List<StockTransaction> transactions;
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var apiTransactions = await _tenantApiClient.GetStockHistoryAsync(_part.PartId);
                    // API results are copied field by field into StockTransaction so the grid and
                    // the totals treat both sources alike.
                    transactions = apiTransactions
                        .OrderByDescending(t => t.TransactionDate)
                        .Select(t => new StockTransaction
                        {
                            TransactionId = t.TransactionId,
                            PartId = t.PartId,
                            Type = t.Type,
                            Quantity = t.Quantity,
                            UnitCost = t.UnitCost,
                            TransactionDate = t.TransactionDate,
                            Notes = t.Notes,
                            WorkOrderId = t.WorkOrderId,
                            StaffId = t.StaffId,
                            ReferenceNumber = t.ReferenceNumber
                        })
                        .ToList();
                }
                else
                {
                    transactions = await LoadLocalTransactionsAsync();
                }
                HistoryGrid.ItemsSource = transactions;

                // Calculate totals
                var added = transactions.Where(t => t.Type == TransactionType.Purchase).Sum(t => t.Quantity);
                // Only Purchase counts as added, and only Sale or Adjustment counts as removed;
                // other types fall in neither total. Example: Purchase 10, Sale 3 and Adjustment 2
                // give added 10 and removed 5.
                var removed = transactions.Where(t => t.Type == TransactionType.Sale || t.Type == TransactionType.Adjustment).Sum(t => t.Quantity);

                TotalAddedText.Text = added.ToString();
                TotalRemovedText.Text = removed.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading history: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task<List<StockTransaction>> LoadLocalTransactionsAsync()
        {
            // The context lives only for this query, and ToListAsync fills the list before the
            // context is disposed.
            using var context = new WorkshopDbContext();
            return await context.StockTransactions
                .Where(t => t.PartId == _part.PartId)
                .OrderByDescending(t => t.TransactionDate)
                .ToListAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
