/*
 * A WPF dialog for adding or editing one work order item, which keeps a live currency total on
 * screen and writes the form back into the item on save. The constructor fills the type list,
 * copies any existing item into the boxes and only then sets _isInitialized, so the change
 * handlers start recalculating after loading is done. Labor items take their price from hours
 * times rate with quantity 1, while other types use quantity times unit price, and a flat discount
 * is taken off either way. After a confirmed save the caller reads the result through
 * GetWorkOrderItem.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    /// <summary>
    /// A plain bag of settable values with no logic; the strings start as empty rather than null,
    /// and only the labor values are nullable.
    /// </summary>
    public class WorkOrderItemDisplay
    {
        public string Type { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Total { get; set; }
        public decimal Discount { get; set; }
        public decimal? LaborHours { get; set; }
        public decimal? LaborRate { get; set; }
    }
    
    public partial class WorkOrderItemWindow : Window
    {
        /// <summary>
        /// Holds the item passed in for editing, or null in add mode until a save creates one; on
        /// save the passed instance itself is changed.
        /// </summary>
        private WorkOrderItem? _workOrderItem;
        /// <summary>
        /// Change handlers can fire while InitializeComponent and the loading code set control
        /// values; this flag keeps them from recalculating until the constructor has finished.
        /// </summary>
        private bool _isInitialized = false;

        public WorkOrderItemWindow(WorkOrderItem? workOrderItem = null)
        {
            InitializeComponent();
            _workOrderItem = workOrderItem;
            
            LoadItemTypes();
            
            if (_workOrderItem != null)
            {
                LoadWorkOrderItemData();
                HeaderText.Text = "Edit Work Order Item";
            }
            else
            {
                HeaderText.Text = "Add Work Order Item";
            }
            
            // Must be set before this call, because CalculateTotal returns at once while the flag
            // is false, so the call made inside LoadWorkOrderItemData has no effect.
            _isInitialized = true;
            CalculateTotal();
        }

        private void LoadItemTypes()
        {
            ItemTypeCombo.Items.Clear();
            foreach (ItemType itemType in Enum.GetValues(typeof(ItemType)))
            {
                ItemTypeCombo.Items.Add(itemType);
            }
            ItemTypeCombo.SelectedIndex = 0;
        }

        private void LoadWorkOrderItemData()
        {
            if (_workOrderItem == null) return;

            // Setting the type first fires SelectionChanged, which zeroes the labor boxes or fills
            // in a default rate; the stored labor values below then overwrite that, so this order
            // matters.
            ItemTypeCombo.SelectedItem = _workOrderItem.ItemType;
            DescriptionBox.Text = _workOrderItem.Description;
            QuantityBox.Text = _workOrderItem.Quantity.ToString();
            UnitPriceBox.Text = _workOrderItem.UnitPrice.ToString("F2");
            
            if (_workOrderItem.LaborHours.HasValue)
                LaborHoursBox.Text = _workOrderItem.LaborHours.Value.ToString("F2");
            
            if (_workOrderItem.LaborRate.HasValue)
                LaborRateBox.Text = _workOrderItem.LaborRate.Value.ToString("F2");
                
            DiscountBox.Text = _workOrderItem.Discount.ToString("F2");
            
            CalculateTotal();
        }

        private void ItemTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ItemTypeCombo.SelectedItem == null || LaborSection == null) return;
            
            if ((ItemType)ItemTypeCombo.SelectedItem == ItemType.Labor)
            {
                LaborSection.Visibility = Visibility.Visible;
                // The default rate is filled in only when the box is empty or exactly "0", so a
                // rate the user typed survives switching back to Labor.
                if (LaborRateBox.Text == "0" || string.IsNullOrEmpty(LaborRateBox.Text))
                    LaborRateBox.Text = "75.00";
            }
            else
            {
                // Leaving Labor zeroes hours and rate, so old labor figures do not stay in the
                // hidden boxes.
                LaborSection.Visibility = Visibility.Collapsed;
                LaborHoursBox.Text = "0";
                LaborRateBox.Text = "0";
            }
            
            CalculateTotal();
        }

        private void QuantityBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitialized)
                CalculateTotal();
        }

        private void UnitPriceBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitialized)
                CalculateTotal();
        }

        private void LaborHoursBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitialized)
                CalculateLaborTotal();
        }

        private void LaborRateBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitialized)
                CalculateLaborTotal();
        }

        private void DiscountBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitialized)
                CalculateTotal();
        }

        /// <summary>
        /// For Labor with both boxes parsable, the labor cost replaces the unit price, e.g. 2.5
        /// hours at 80 gives "200.00" with quantity "1"; writing those boxes fires their own
        /// handlers, so the total is recalculated more than once.
        /// </summary>
        private void CalculateLaborTotal()
        {
            if (!_isInitialized) return;
            
            if (ItemTypeCombo.SelectedItem != null && 
                (ItemType)ItemTypeCombo.SelectedItem == ItemType.Labor &&
                decimal.TryParse(LaborHoursBox.Text, out decimal hours) && 
                decimal.TryParse(LaborRateBox.Text, out decimal rate))
            {
                decimal laborTotal = hours * rate;
                UnitPriceBox.Text = laborTotal.ToString("F2");
                QuantityBox.Text = "1";
            }
            CalculateTotal();
        }

        private void CalculateTotal()
        {
            if (!_isInitialized || TotalText == null) return;
            
            try
            {
                // Unparsable or empty input counts as 0, so a half-typed value still shows a total
                // instead of an error.
                int quantity = int.TryParse(QuantityBox.Text, out int q) ? q : 0;
                decimal unitPrice = decimal.TryParse(UnitPriceBox.Text, out decimal u) ? u : 0;
                decimal discount = decimal.TryParse(DiscountBox.Text, out decimal d) ? d : 0;
                
                int itemType = ItemTypeCombo.SelectedItem != null ? (int)(ItemType)ItemTypeCombo.SelectedItem : 0;
                decimal subtotal;
                
                // For labor the unit price already holds hours times rate, so quantity is ignored
                // here.
                if (itemType == (int)ItemType.Labor)
                {
                    subtotal = unitPrice;
                }
                else
                {
                    subtotal = quantity * unitPrice;
                }
                
                // The discount is a flat amount, so the total can go negative, e.g. 2 × 10.00 − 25
                // gives −5, shown in the current culture's currency format.
                decimal total = subtotal - discount;
                TotalText.Text = total.ToString("C");
            }
            catch
            {
                TotalText.Text = "$0.00";
            }
        }

        private void SaveItem_Click(object sender, RoutedEventArgs e)
        {
            // On failed validation the item is left untouched and the dialog stays open.
            if (!ValidateForm())
                return;

            try
            {
                // In add mode the item exists only after a save; cancelling leaves it null.
                if (_workOrderItem == null)
                {
                    _workOrderItem = new WorkOrderItem();
                }

                // Update item properties
                _workOrderItem.ItemType = (ItemType)ItemTypeCombo.SelectedItem!;
                _workOrderItem.Description = DescriptionBox.Text.Trim();
                // These parses cannot fail here because ValidateForm has already checked the same
                // boxes.
                _workOrderItem.Quantity = int.Parse(QuantityBox.Text);
                _workOrderItem.UnitPrice = decimal.Parse(UnitPriceBox.Text);
                // The discount is not validated, so unparsable text is saved as 0.
                _workOrderItem.Discount = decimal.TryParse(DiscountBox.Text, out decimal discount) ? discount : 0;

                // Set labor specific properties
                if (_workOrderItem.ItemType == ItemType.Labor)
                {
                    _workOrderItem.LaborHours = decimal.TryParse(LaborHoursBox.Text, out decimal hours) ? hours : 0;
                    _workOrderItem.LaborRate = decimal.TryParse(LaborRateBox.Text, out decimal rate) ? rate : 0;
                    // The labor total is rebuilt from the hours and rate just read, not from the
                    // unit price box.
                    _workOrderItem.Total = (_workOrderItem.LaborHours ?? 0) * (_workOrderItem.LaborRate ?? 0) - _workOrderItem.Discount;
                }
                else
                {
                    _workOrderItem.Total = (_workOrderItem.Quantity * _workOrderItem.UnitPrice) - _workOrderItem.Discount;
                    // Non-labor items have their labor values cleared to null instead of kept as
                    // zero.
                    _workOrderItem.LaborHours = null;
                    _workOrderItem.LaborRate = null;
                }

                // Setting DialogResult to true tells a ShowDialog caller that the item was saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving item: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, focusing that box; quantity must be
        /// above 0, unit price may be 0, and hours and rate must be above 0 only for Labor.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
            {
                MessageBox.Show("Please enter a description.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                DescriptionBox.Focus();
                return false;
            }

            if (!int.TryParse(QuantityBox.Text, out int quantity) || quantity <= 0)
            {
                MessageBox.Show("Please enter a valid quantity greater than 0.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                QuantityBox.Focus();
                return false;
            }

            if (!decimal.TryParse(UnitPriceBox.Text, out decimal unitPrice) || unitPrice < 0)
            {
                MessageBox.Show("Please enter a valid unit price.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                UnitPriceBox.Focus();
                return false;
            }

            // Validate labor fields if labor type is selected
            if ((ItemType)ItemTypeCombo.SelectedItem! == ItemType.Labor)
            {
                if (!decimal.TryParse(LaborHoursBox.Text, out decimal hours) || hours <= 0)
                {
                    MessageBox.Show("Please enter valid labor hours greater than 0.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LaborHoursBox.Focus();
                    return false;
                }

                if (!decimal.TryParse(LaborRateBox.Text, out decimal rate) || rate <= 0)
                {
                    MessageBox.Show("Please enter a valid labor rate greater than 0.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LaborRateBox.Focus();
                    return false;
                }
            }

            return true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling returns false and leaves the edited item as it was, since values are
            // copied only in SaveItem_Click.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns the same instance passed in when editing, a new one after a save in add mode, or
        /// null if nothing was saved in add mode.
        /// </summary>
        public WorkOrderItem? GetWorkOrderItem()
        {
            return _workOrderItem;
        }
    }
}
