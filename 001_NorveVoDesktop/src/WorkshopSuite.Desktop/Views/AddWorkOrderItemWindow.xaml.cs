using System;
using System.Windows;
using System.Windows.Controls;
using WorkshopSuite.ViewModels;

namespace WorkshopSuite.Views
{
    // CLASS: AddWorkOrderItemWindow - Dialog to add parts or labor to work orders
    // PURPOSE: Provides interface to add parts and labor items with automatic cost calculation
    public partial class AddWorkOrderItemWindow : Window
    {
        // PROPERTY: ItemData - Returns the created work order item
        // PURPOSE: Gets the work order item data after user clicks Add
        public WorkOrderItemDisplay? ItemData { get; private set; }

        // FIELD: _isInitialized - Tracks if window is fully initialized
        // PURPOSE: Prevents calculation errors during initialization when XAML controls not yet loaded
        private bool _isInitialized = false;

        // CONSTRUCTOR: AddWorkOrderItemWindow - Initializes the work order item dialog
        // PURPOSE: Sets up window and calculation handlers for parts
        public AddWorkOrderItemWindow()
        {
            // Initialize XAML components
            InitializeComponent();

            // IMPORTANT: Mark initialization complete FIRST
            _isInitialized = true;

            // Then run calculation for parts
            Calculate_Total(null, null);
        }

        // EVENT HANDLER: TypeCombo_SelectionChanged - Switch between Part and Labor modes
        // PURPOSE: SAFELY shows relevant fields and calculates based on selected type
        private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // CRITICAL: Don't do ANYTHING if not initialized or controls not ready
            if (!_isInitialized || TypeCombo.SelectedItem == null)
            {
                // SelectionChanged can fire while InitializeComponent is still applying the XAML,
                // before the flag is set and before every named control exists.
                return;
            }

            // Get selected type
            var selectedItem = TypeCombo.SelectedItem as ComboBoxItem;
            // Only the exact content text "Labor" selects labor mode; no selection or any other
            // content counts as a part.
            bool isLabor = selectedItem?.Content.ToString() == "Labor";

            // SAFELY update field visibility (with null checks)
            if (PartSection != null)
            {
                // The two sections are always shown as opposites, so only one set of inputs is
                // visible at a time.
                PartSection.Visibility = isLabor ? Visibility.Collapsed : Visibility.Visible;
            }

            if (LaborSection != null)
            {
                LaborSection.Visibility = isLabor ? Visibility.Visible : Visibility.Collapsed;
            }

            // Recalculate based on type (only if controls exist)
            if (isLabor)
            {
                // Recalculating here keeps TotalText and CalculationText matching the mode just
                // selected, because both modes write to those labels.
                CalculateLaborCost();
            }
            else
            {
                Calculate_Total(null, null);
            }
        }

        // EVENT HANDLER: LaborHours_TextChanged - Recalculates labor cost when hours change
        private void LaborHours_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Don't calculate during initialization
            if (_isInitialized)
            {
                CalculateLaborCost();
            }
        }

        // EVENT HANDLER: LaborRate_TextChanged - Recalculates labor cost when rate changes
        private void LaborRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Don't calculate during initialization
            if (_isInitialized)
            {
                CalculateLaborCost();
            }
        }

        // HELPER METHOD: CalculateLaborCost - Calculates and displays labor cost
        // PURPOSE: SAFELY computes labor cost with full null checks
        private void CalculateLaborCost()
        {
            // SAFETY: Don't calculate if not initialized or controls don't exist
            if (!_isInitialized || LaborHoursBox == null || LaborRateBox == null)
            {
                return;
            }

            // An overflow in hours × rate lands in the empty catch, so the labels keep their
            // previous values.
            try
            {
                // Parse values safely
                decimal hours = 0;
                decimal rate = 0;

                if (!string.IsNullOrWhiteSpace(LaborHoursBox.Text))
                {
                    // TryParse uses the current culture and writes 0 on failure, so half-typed or
                    // invalid text previews as zero rather than raising an error.
                    decimal.TryParse(LaborHoursBox.Text, out hours);
                }

                if (!string.IsNullOrWhiteSpace(LaborRateBox.Text))
                {
                    decimal.TryParse(LaborRateBox.Text, out rate);
                }

                // Calculate total
                decimal total = hours * rate;

                // Update displays (with null checks)
                if (LaborCostText != null)
                {
                    LaborCostText.Text = total.ToString("C");
                }

                if (TotalText != null)
                {
                    TotalText.Text = total.ToString("C");
                }

                if (CalculationText != null)
                {
                    CalculationText.Text = $"{hours} hours × {rate:C}/hour";
                }
            }
            catch (Exception)
            {
                // Silently handle - user might be mid-typing
                // Don't show error popups during calculations
            }
        }

        // EVENT HANDLER: Calculate_Total - Calculates final total based on qty and price
        // PURPOSE: SAFELY computes preview total as user types (for Parts)
        private void Calculate_Total(object? sender, TextChangedEventArgs? e)
        {
            // SAFETY: Don't calculate if not initialized or controls don't exist
            if (!_isInitialized || QuantityBox == null || UnitPriceBox == null || TotalText == null)
            {
                return;
            }

            // Decimal multiplication can throw OverflowException for very large entries; the catch
            // then resets the total display.
            try
            {
                // Parse values safely
                int quantity = 1;
                decimal unitPrice = 0;

                if (!string.IsNullOrWhiteSpace(QuantityBox.Text))
                {
                    // A blank box keeps the default of 1, but unparsable text such as "abc" makes
                    // TryParse write 0, so the preview shows 0 × price.
                    int.TryParse(QuantityBox.Text, out quantity);
                }

                if (!string.IsNullOrWhiteSpace(UnitPriceBox.Text))
                {
                    decimal.TryParse(UnitPriceBox.Text, out unitPrice);
                }

                // Calculate total (no discount)
                decimal total = quantity * unitPrice;

                // Update display
                TotalText.Text = total.ToString("C");

                // Show breakdown
                if (CalculationText != null)
                {
                    CalculationText.Text = $"{quantity} × {unitPrice:C}";
                }
            }
            catch (Exception)
            {
                // SAFELY handle error - show $0.00
                if (TotalText != null)
                {
                    TotalText.Text = "$0.00";
                }
            }
        }

        // EVENT HANDLER: AddItem_Click - Validates and creates work order item
        // PURPOSE: Creates WorkOrderItemDisplay with entered data
        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Check if this is a Labor item
                var selectedItem = TypeCombo.SelectedItem as ComboBoxItem;
                // Same rule as the preview: a null selection is treated as a part.
                bool isLabor = selectedItem?.Content.ToString() == "Labor";

                // Validate description
                if (string.IsNullOrWhiteSpace(DescriptionBox?.Text))
                {
                    // Whitespace-only text counts as empty; the saved description is trimmed.
                    MessageBox.Show("Please enter a description.\n\nExample:\n- Front Brake Pads\n- Oil Change Service",
                                  "Validation Error",
                                  MessageBoxButton.OK,
                                  MessageBoxImage.Warning);
                    return;
                }

                // These defaults are overwritten on every path that reaches ItemData; laborHours
                // stays 0 for parts but is stored as null.
                decimal total = 0;
                int quantity = 1;
                decimal unitPrice = 0;
                decimal laborHours = 0;

                // LABOR MODE validation
                if (isLabor)
                {
                    // Validate labor hours
                    if (!decimal.TryParse(LaborHoursBox?.Text, out decimal hours) || hours <= 0)
                    {
                        // Labor needs hours strictly above 0, unlike the part quantity, which is
                        // whole units only.
                        MessageBox.Show("Please enter valid labor hours greater than 0.",
                                      "Validation Error",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Warning);
                        return;
                    }

                    // Validate hourly rate
                    if (!decimal.TryParse(LaborRateBox?.Text, out decimal rate) || rate <= 0)
                    {
                        // The rate must be strictly positive, while a part's unit price may be 0.
                        MessageBox.Show("Please enter a valid hourly rate greater than 0.",
                                      "Validation Error",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Warning);
                        return;
                    }

                    // Store as: Quantity = hours, UnitPrice = hourly rate
                    quantity = (int)hours;
                    // The cast above drops the fraction, so 2.5 hours is stored as Quantity 2
                    // while Total below still uses 2.5 × rate; LaborHours keeps the exact hours.
                    unitPrice = rate;
                    laborHours = hours;
                    total = hours * rate;
                }
                // PART MODE validation
                else
                {
                    // Validate quantity
                    if (!int.TryParse(QuantityBox?.Text, out quantity) || quantity <= 0)
                    {
                        // Part quantities must be whole numbers of at least 1; a decimal entry
                        // such as 1.5 fails int parsing.
                        MessageBox.Show("Please enter a valid quantity greater than 0.",
                                      "Validation Error",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Warning);
                        return;
                    }

                    // Validate unit price
                    if (!decimal.TryParse(UnitPriceBox?.Text, out unitPrice) || unitPrice < 0)
                    {
                        // A zero price passes; only negative or unparsable text reaches this
                        // message.
                        MessageBox.Show("Please enter a valid unit price.\n\nExample: 40.00",
                                      "Validation Error",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Warning);
                        return;
                    }

                    // Calculate total
                    total = quantity * unitPrice;
                }

                // Create work order item
                ItemData = new WorkOrderItemDisplay
                {
                    Type = isLabor ? "Labor" : "Part",
                    Description = DescriptionBox.Text.Trim(),
                    Quantity = quantity,
                    UnitPrice = unitPrice,
                    Total = total,
                    Discount = 0,  // No discount support

                    // Store labor-specific data if applicable
                    LaborHours = isLabor ? laborHours : null,
                    LaborRate = isLabor ? unitPrice : null
                };

                // Success!
                DialogResult = true;
                // ItemData is set before DialogResult so the caller can read it once ShowDialog
                // returns true.
                Close();
            }
            catch (Exception ex)
            {
                // WPF also throws InvalidOperationException when DialogResult is set on a window
                // not opened with ShowDialog; that case ends here with ItemData already filled.
                MessageBox.Show($"Error adding item: {ex.Message}",
                              "Error",
                              MessageBoxButton.OK,
                              MessageBoxImage.Error);
            }
        }

        // EVENT HANDLER: Cancel_Click - Closes dialog without adding item
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false lets the caller tell a cancel apart; ItemData stays
            // null.
            DialogResult = false;
            Close();
        }
    }
}
