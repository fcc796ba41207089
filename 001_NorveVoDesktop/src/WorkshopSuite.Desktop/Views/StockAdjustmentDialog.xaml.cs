/*
 * Shows a modal dialog that adds or removes stock for one inventory part. A Purchase type gets the
 * add wording, and every other type is shown as removal. On Save the quantity and unit cost are
 * validated, and a removal larger than the stock shown can be capped to that stock. The change is
 * then sent to the tenant API as a StockAdjustmentRequest, or saved locally as a StockTransaction
 * together with the part's new quantity. DialogResult is set true only after a successful save, so
 * the caller can tell when to refresh.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Windows;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class StockAdjustmentDialog : Window
    {
        /// <summary>
        /// The caller's copy of the part, used for the display and the over-removal check; the
        /// local save reads the part again from the database.
        /// </summary>
        private readonly InventoryPart _part;
        private readonly TransactionType _transactionType;
        private readonly TenantApiClient _tenantApiClient = new();

        public StockAdjustmentDialog(InventoryPart part, TransactionType transactionType)
        {
            InitializeComponent();
            _part = part;
            _transactionType = transactionType;
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            // Every type other than Purchase gets the removal title.
            if (_transactionType == TransactionType.Purchase)
            {
                TitleText.Text = "➕ Add Stock";
                Title = "Add Stock";
            }
            else
            {
                TitleText.Text = "➖ Remove Stock";
                Title = "Remove Stock";
            }

            PartInfoText.Text = $"{_part.PartNumber} - {_part.PartName}";
            CurrentStockText.Text = $"{_part.QuantityOnHand} units";
            // The unit cost is prefilled with the part's cost price to two decimals and can be
            // edited.
            UnitCostBox.Text = _part.CostPrice.ToString("F2");
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Validate input
            if (!int.TryParse(QuantityBox.Text, out int quantity) || quantity <= 0)
            {
                // The quantity must be a positive whole number; the direction comes from the
                // transaction type, not from a sign.
                MessageBox.Show("Please enter a valid quantity greater than 0.", "Invalid Quantity",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A zero cost is accepted and a negative one is rejected; parsing uses the current
            // culture.
            if (!decimal.TryParse(UnitCostBox.Text, out decimal unitCost) || unitCost < 0)
            {
                MessageBox.Show("Please enter a valid unit cost.", "Invalid Cost",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if removing more than available
            if (_transactionType == TransactionType.Adjustment && quantity > _part.QuantityOnHand)
            {
                // Example: with 10 on hand and 15 requested, Yes removes 10 and No cancels the
                // save. The check uses the stock figure passed in, not a fresh read.
                var result = MessageBox.Show(
                    $"You are trying to remove {quantity} units, but only {_part.QuantityOnHand} are available.\n\n" +
                    "Do you want to remove all available stock?",
                    "Insufficient Stock",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    quantity = _part.QuantityOnHand;
                }
                else
                {
                    return;
                }
            }

            try
            {
                // In cloud mode the API applies the change, and no local quantity is touched here.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var request = new StockAdjustmentRequest
                    {
                        Type = _transactionType,
                        Quantity = quantity,
                        UnitCost = unitCost,
                        Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                        ReferenceNumber = string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim()
                    };
                    await _tenantApiClient.AdjustStockAsync(_part.PartId, request);
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // The part is read fresh so that the quantity change applies to the stored
                    // value rather than the caller's copy.
                    var part = await context.InventoryParts.FindAsync(_part.PartId);
                    if (part == null)
                    {
                        MessageBox.Show("Part not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    var transaction = new StockTransaction
                    {
                        PartId = part.PartId,
                        Type = _transactionType,
                        Quantity = quantity,
                        UnitCost = unitCost,
                        TransactionDate = DateTime.Now,
                        Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                        ReferenceNumber = string.IsNullOrWhiteSpace(ReferenceBox.Text) ? null : ReferenceBox.Text.Trim()
                    };
                    context.StockTransactions.Add(transaction);

                    // Only Purchase and Adjustment change QuantityOnHand; any other type records
                    // the transaction without changing the quantity. The transaction always stores
                    // a positive quantity.
                    if (_transactionType == TransactionType.Purchase)
                    {
                        part.QuantityOnHand += quantity;
                        part.LastRestocked = DateTime.Now;
                    }
                    else if (_transactionType == TransactionType.Adjustment)
                    {
                        part.QuantityOnHand -= quantity;
                    }

                    // The new transaction and the quantity change are written by this single save.
                    await context.SaveChangesAsync();
                }
                MessageBox.Show("Stock updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                // Reached only when no exception occurred; on an error the dialog stays open so
                // the user can retry.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating stock: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells the caller that nothing changed.
            DialogResult = false;
            Close();
        }
    }
}
