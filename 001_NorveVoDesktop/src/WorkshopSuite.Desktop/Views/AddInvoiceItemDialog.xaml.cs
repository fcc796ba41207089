/*
 * Collects one invoice line of the item type given to the constructor and checks the values typed
 * in. The built InvoiceItem is exposed through a property that is set only when Save succeeds,
 * closing with DialogResult true.
 */
using System;
using System.Windows;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    /// <summary>
    /// Dialog for adding an item to an invoice.
    /// </summary>
    public partial class AddInvoiceItemDialog : System.Windows.Window
    {
        /// <summary>
        /// Fixed at construction and copied into the item. It also makes up the window title, for
        /// example "Add " followed by the enum name.
        /// </summary>
        private InvoiceItemType _itemType;
        public InvoiceItem InvoiceItem { get; private set; }

        public AddInvoiceItemDialog(InvoiceItemType itemType)
        {
            InitializeComponent();
            _itemType = itemType;
            TitleText.Text = $"Add {itemType}";
            Title = $"Add {itemType}";
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Validate
            if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
            {
                System.Windows.MessageBox.Show("Please enter a description.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Quantity must be a whole number of at least 1.
            if (!int.TryParse(QuantityBox.Text, out var quantity) || quantity <= 0)
            {
                System.Windows.MessageBox.Show("Please enter a valid quantity.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!decimal.TryParse(UnitPriceBox.Text, out var price) || price < 0)
            {
                System.Windows.MessageBox.Show("Please enter a valid unit price.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank discount counts as 0. Otherwise it must parse, be non-negative and not
            // exceed quantity times price. This relies on the checks above having set both values:
            // 3 at 10.00 allows a discount from 0 to 30.00.
            if (!decimal.TryParse(string.IsNullOrWhiteSpace(DiscountBox.Text) ? "0" : DiscountBox.Text, out var discount) || discount < 0 || discount > quantity * price)
            {
                System.Windows.MessageBox.Show("Please enter a valid discount.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Build the item
            InvoiceItem = new InvoiceItem
            {
                ItemType = _itemType,
                Description = DescriptionBox.Text.Trim(),
                Quantity = quantity,
                UnitPrice = price,
                Discount = discount
            };

            // InvoiceItem is set only on this path, so after a cancel it is still null.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
