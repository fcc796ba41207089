/*
 * Manages the workshop's parts catalog in a window, with each load, save and delete going either
 * to the tenant cloud API or to a local `WorkshopDbContext`, chosen per call by
 * `CloudModeHelper.IsCloudApiMode()`. The full active list is cached in `_allParts` and then
 * filtered in memory into `PartsGrid`, while `UpdateStats` summarises the whole cache. Selecting a
 * row fills the edit form and sets `_currentPart`, which then decides whether a save creates or
 * updates and which part delete, the stock dialogs and history act on. After each save, delete or
 * accepted stock dialog the list is reloaded and the form reset or refilled. A request counter
 * stops a slow single-part API load from overwriting a newer selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class InventoryManagement : Window
    {
        // Cloud API client for sync workshops
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();
        
        /// <summary>
        /// Unfiltered result of the last successful `LoadPartsAsync`; null until the first load
        /// completes, which `ApplyFilters` and `UpdateStats` check for.
        /// </summary>
        private List<InventoryPart> _allParts;
        /// <summary>
        /// Part shown in the form, or null for a new part; a positive `PartId` here makes
        /// `SavePart_Click` update instead of create.
        /// </summary>
        private InventoryPart _currentPart;
        /// <summary>
        /// Token for single-part API loads: `LoadPartFromApiAsync` takes a new value and
        /// `ClearForm` bumps it, so any reply that finishes under an older value is discarded.
        /// </summary>
        private int _partLoadRequest;

        public InventoryManagement()
        {
            InitializeComponent();
            InitializeCategories();
            // The load is started without being awaited, so `ClearForm` runs and the window opens
            // before the parts arrive; the grid and stats fill in when the task completes.
            LoadPartsAsync();
            ClearForm();
        }

        #region Initialization

        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void InitializeCategories()
        {
            // Index 0 is the "All Categories" entry, so `ApplyFilters` treats `SelectedIndex > 0`
            // as "filter by category" and the remaining items are the enum names in order.
            var categories = new List<string> { "All Categories" };
            categories.AddRange(Enum.GetNames(typeof(PartCategory)));
            
            CategoryFilter.ItemsSource = categories;
            CategoryFilter.SelectedIndex = 0;

            // The edit box holds the bare enum names as strings, which lets `LoadPartToForm`
            // select by `Category.ToString()` and `SavePart_Click` turn the selection back with
            // `Enum.Parse`.
            CategoryBox.ItemsSource = Enum.GetNames(typeof(PartCategory));
        }

        #endregion

        #region Load and Filter

        /// <summary>
        /// Load parts - uses Cloud API for sync workshops, local DB for standalone
        /// </summary>
        private async Task LoadPartsAsync()
        {
            try
            {
                // The mode is checked on each load rather than once, so every operation follows
                // whichever back-end the helper reports at that moment.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Sync workshop - load from Cloud API
                    var summaryParts = await _tenantApiClient.GetInventoryAsync();
                    // Summaries are turned into `InventoryPart` objects so both modes feed the
                    // same grid, filters and stats code.
                    _allParts = summaryParts.Select(MapSummaryToPart).ToList();
                }
                else
                {
                    // Standalone mode - load from local DB
                    using var context = new WorkshopDbContext();
                    // Only active parts are loaded, so a part deactivated by `DeletePart_Click`
                    // disappears from the list on the next reload.
                    _allParts = await context.InventoryParts
                        .Where(p => p.IsActive)
                        .OrderBy(p => p.PartName)
                        .ToListAsync();
                }

                // Filters run before the stats, but both read the same `_allParts`, so the stats
                // always describe the whole catalog rather than the filtered view. If the load
                // fails, `_allParts` keeps its previous contents.
                ApplyFilters();
                UpdateStats();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading parts: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFilters()
        {
            // Filter events can fire during window setup before any load has finished; with no
            // data yet the grid is left untouched.
            if (_allParts == null) return;

            var filtered = _allParts.AsEnumerable();

            // Search filter
            string searchText = SearchBox.Text?.ToLower() ?? "";
            // A blank or whitespace-only search applies no text filter; otherwise the text is
            // matched as a lower-cased substring, untrimmed, against part number, name,
            // description and supplier, with null fields counting as no match.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(p =>
                    (p.PartNumber?.ToLower().Contains(searchText) ?? false) ||
                    (p.PartName?.ToLower().Contains(searchText) ?? false) ||
                    (p.Description?.ToLower().Contains(searchText) ?? false) ||
                    (p.Supplier?.ToLower().Contains(searchText) ?? false));
            }

            // Category filter
            if (CategoryFilter.SelectedIndex > 0)
            {
                // Compares enum names as strings, e.g. selecting the entry "Brakes" keeps parts
                // whose `Category.ToString()` is exactly "Brakes".
                string selectedCategory = CategoryFilter.SelectedItem.ToString();
                filtered = filtered.Where(p => p.Category.ToString() == selectedCategory);
            }

            // Stock filter
            switch (StockFilter.SelectedIndex)
            {
                // Stock choices split on the minimum level: with minimum 5, a quantity of 6 is In
                // Stock, 5 or 1 is Low Stock, and 0 is Out of Stock; index 0 (or anything else)
                // shows all.
                case 1: // In Stock
                    filtered = filtered.Where(p => p.QuantityOnHand > p.MinimumStockLevel);
                    break;
                case 2: // Low Stock
                    filtered = filtered.Where(p => p.QuantityOnHand > 0 && p.QuantityOnHand <= p.MinimumStockLevel);
                    break;
                case 3: // Out of Stock
                    filtered = filtered.Where(p => p.QuantityOnHand == 0);
                    break;
            }

            // A new list is bound on every call, so the grid always shows a snapshot of the
            // current filter result.
            PartsGrid.ItemsSource = filtered.ToList();
        }

        private void UpdateStats()
        {
            if (_allParts == null) return;

            int total = _allParts.Count;
            // Low-stock count relies on the model's `IsLowStock` and excludes empty parts so they
            // are counted only under out-of-stock, e.g. quantities 0, 3 and 10 with minimum 5 give
            // one low and one out.
            int lowStock = _allParts.Count(p => p.IsLowStock && p.QuantityOnHand > 0);
            int outOfStock = _allParts.Count(p => p.QuantityOnHand == 0);
            // Value is quantity times cost price summed over the cache, e.g. 3 at 12.50 plus 2 at
            // 4.00 gives 45.50, shown below in the current culture's currency format.
            decimal totalValue = _allParts.Sum(p => p.QuantityOnHand * p.CostPrice);

            TotalPartsText.Text = total.ToString();
            LowStockText.Text = lowStock.ToString();
            OutOfStockText.Text = outOfStock.ToString();
            StatsText.Text = $"{total} parts in catalog | {lowStock} low stock alerts | Total inventory value: {totalValue:C}";
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void StockFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        #endregion

        #region CRUD Operations

        private async void PartsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as the one `ClearForm` sets, fails this pattern match, so
            // clearing the grid does not reload the form.
            if (PartsGrid.SelectedItem is InventoryPart part)
            {
                // In cloud mode the grid row came from a summary without description or supplier
                // part number, so the full detail is fetched before editing; locally the row is
                // already the complete entity.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    await LoadPartFromApiAsync(part.PartId);
                }
                else
                {
                    LoadPartToForm(part);
                }
            }
        }

        private void LoadPartToForm(InventoryPart part)
        {
            _currentPart = part;

            PartNumberBox.Text = part.PartNumber;
            PartNameBox.Text = part.PartName;
            DescriptionBox.Text = part.Description;
            // Works because the category box's items are the enum name strings; a name not in that
            // list leaves nothing selected.
            CategoryBox.SelectedItem = part.Category.ToString();
            CostPriceBox.Text = part.CostPrice.ToString("F2");
            SellingPriceBox.Text = part.SellingPrice.ToString("F2");
            QuantityBox.Text = part.QuantityOnHand.ToString();
            MinLevelBox.Text = part.MinimumStockLevel.ToString();
            ReorderQtyBox.Text = part.ReorderQuantity.ToString();
            LocationBox.Text = part.Location;
            SupplierBox.Text = part.Supplier;
            SupplierPartNumberBox.Text = part.SupplierPartNumber;

            // Switching the button text and showing Delete marks the form as editing an existing
            // part.
            SaveButton.Content = "💾 Update Part";
            DeleteButton.Visibility = Visibility.Visible;
        }

        private void AddPart_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private void ClearForm()
        {
            _currentPart = null;
            // Bumping the token makes any single-part API load still in flight drop its result
            // instead of refilling the form just cleared.
            _partLoadRequest++;

            PartNumberBox.Clear();
            PartNameBox.Clear();
            DescriptionBox.Clear();
            CategoryBox.SelectedIndex = -1;
            CostPriceBox.Text = "0.00";
            SellingPriceBox.Text = "0.00";
            QuantityBox.Text = "0";
            // Defaults for a new part are a minimum stock level of 5 and a reorder quantity of 10.
            MinLevelBox.Text = "5";
            ReorderQtyBox.Text = "10";
            LocationBox.Clear();
            SupplierBox.Clear();
            SupplierPartNumberBox.Clear();

            SaveButton.Content = "💾 Save Part";
            DeleteButton.Visibility = Visibility.Collapsed;
            // Clearing the grid selection raises `PartsGrid_SelectionChanged` with no item, which
            // that handler ignores.
            PartsGrid.SelectedItem = null;
        }

        private async void SavePart_Click(object sender, RoutedEventArgs e)
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(PartNumberBox.Text) ||
                string.IsNullOrWhiteSpace(PartNameBox.Text) ||
                CategoryBox.SelectedIndex == -1 ||
                !decimal.TryParse(CostPriceBox.Text, out decimal costPrice) ||
                !decimal.TryParse(SellingPriceBox.Text, out decimal sellingPrice) ||
                !int.TryParse(QuantityBox.Text, out int quantity) ||
                !int.TryParse(MinLevelBox.Text, out int minLevel) ||
                !int.TryParse(ReorderQtyBox.Text, out int reorderQty))
            {
                // Any blank required text, missing category or value that fails to parse as a
                // number with the current culture stops the save before either back-end is
                // touched.
                MessageBox.Show("Please fill in all required fields with valid values.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    // Sync workshop - save to Cloud API
                    var request = new InventoryPartUpsertDto
                    {
                        PartNumber = PartNumberBox.Text.Trim().ToUpper(),
                        PartName = PartNameBox.Text.Trim(),
                        Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim(),
                        Category = (PartCategory)Enum.Parse(typeof(PartCategory), CategoryBox.SelectedItem.ToString()),
                        CostPrice = costPrice,
                        SellingPrice = sellingPrice,
                        QuantityOnHand = quantity,
                        MinimumStockLevel = minLevel,
                        ReorderQuantity = reorderQty,
                        Location = string.IsNullOrWhiteSpace(LocationBox.Text) ? null : LocationBox.Text.Trim(),
                        Supplier = string.IsNullOrWhiteSpace(SupplierBox.Text) ? null : SupplierBox.Text.Trim(),
                        SupplierPartNumber = string.IsNullOrWhiteSpace(SupplierPartNumberBox.Text) ? null : SupplierPartNumberBox.Text.Trim()
                    };

                    // With no current part the lifted comparison is false, so a new part is
                    // created; a loaded part with a positive id is updated by that id.
                    if (_currentPart?.PartId > 0)
                    {
                        await _tenantApiClient.UpdateInventoryPartAsync(_currentPart.PartId, request);
                    }
                    else
                    {
                        await _tenantApiClient.CreateInventoryPartAsync(request);
                    }
                }
                else
                {
                    // Standalone mode - save to local DB
                    using var context = new WorkshopDbContext();

                    InventoryPart part;
                    // Same create-or-update rule as the cloud branch, applied to an entity tracked
                    // by this short-lived context.
                    if (_currentPart?.PartId > 0)
                    {
                        // The part is looked up again in a fresh context; if it no longer exists
                        // the save stops and the form keeps its contents.
                        part = await context.InventoryParts.FindAsync(_currentPart.PartId);
                        if (part == null)
                        {
                            MessageBox.Show("Part not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // A new entity is added before its fields are set; the context tracks it,
                        // so `SaveChangesAsync` inserts it with the values assigned below.
                        part = new InventoryPart();
                        context.InventoryParts.Add(part);
                    }

                    // Part numbers are stored trimmed and upper-cased, e.g. " abc-12 " becomes
                    // "ABC-12"; optional fields left blank are stored as null.
                    part.PartNumber = PartNumberBox.Text.Trim().ToUpper();
                    part.PartName = PartNameBox.Text.Trim();
                    part.Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
                    part.Category = (PartCategory)Enum.Parse(typeof(PartCategory), CategoryBox.SelectedItem.ToString());
                    part.CostPrice = costPrice;
                    part.SellingPrice = sellingPrice;
                    part.QuantityOnHand = quantity;
                    part.MinimumStockLevel = minLevel;
                    part.ReorderQuantity = reorderQty;
                    part.Location = string.IsNullOrWhiteSpace(LocationBox.Text) ? null : LocationBox.Text.Trim();
                    part.Supplier = string.IsNullOrWhiteSpace(SupplierBox.Text) ? null : SupplierBox.Text.Trim();
                    part.SupplierPartNumber = string.IsNullOrWhiteSpace(SupplierPartNumberBox.Text) ? null : SupplierPartNumberBox.Text.Trim();

                    // One `SaveChangesAsync` call writes either the insert or the field updates; a
                    // duplicate part number surfaces as the `DbUpdateException` handled below.
                    await context.SaveChangesAsync();
                }

                MessageBox.Show("Part saved successfully!", "Success",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                // The list is reloaded before the form is cleared, so the grid shows the saved
                // values and no part stays selected for editing.
                await LoadPartsAsync();
                ClearForm();
            }
            catch (DbUpdateException ex)
            {
                // The duplicate case is recognised only by the inner exception's message text; any
                // other database failure falls through to the generic database error message.
                if (ex.InnerException?.Message.Contains("UNIQUE constraint failed") == true)
                {
                    MessageBox.Show("A part with this Part Number already exists!",
                        "Duplicate Part Number", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show($"Database error: {ex.InnerException?.Message ?? ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving part: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelEdit_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private async void DeletePart_Click(object sender, RoutedEventArgs e)
        {
            // Delete only acts on a part loaded into the form; the button is also hidden while no
            // part is loaded.
            if (_currentPart == null) return;

            var result = MessageBox.Show(
                $"Are you sure you want to delete this part?\n\n" +
                $"Part: {_currentPart.PartNumber} - {_currentPart.PartName}\n\n" +
                $"This action cannot be undone.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        // Sync workshop - deactivate via Cloud API
                        await _tenantApiClient.DeactivateInventoryPartAsync(_currentPart.PartId);
                    }
                    else
                    {
                        // Standalone mode - deactivate in local DB
                        using var context = new WorkshopDbContext();
                        var part = await context.InventoryParts.FindAsync(_currentPart.PartId);
                        if (part == null)
                        {
                            MessageBox.Show("Part not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Deletion is a soft delete: the row stays in the table but is filtered
                        // out by the `IsActive` check in `LoadPartsAsync`.
                        part.IsActive = false;
                        await context.SaveChangesAsync();
                    }

                    MessageBox.Show("Part deleted successfully!", "Success",
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    await LoadPartsAsync();
                    ClearForm();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error deleting part: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region Stock Management

        private async void AddStock_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPart == null)
            {
                MessageBox.Show("Please select a part first.", "No Part Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Opens the stock dialog as a purchase for the current part; only a dialog result of
            // true triggers a reload.
            var dialog = new StockAdjustmentDialog(_currentPart, TransactionType.Purchase);
            if (dialog.ShowDialog() == true)
            {
                await LoadPartsAsync();
                // `_currentPart` still holds the old object here because reloading does not change
                // it; its id is used to refill the form with the new quantity, and locally `First`
                // needs the part to still be in the reloaded list.
                if (CloudModeHelper.IsCloudApiMode())
                    await LoadPartFromApiAsync(_currentPart.PartId);
                else
                    LoadPartToForm(_allParts.First(p => p.PartId == _currentPart.PartId));
            }
        }

        private async void RemoveStock_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPart == null)
            {
                MessageBox.Show("Please select a part first.", "No Part Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Same flow as `AddStock_Click`, but the dialog is opened as an adjustment
            // transaction.
            var dialog = new StockAdjustmentDialog(_currentPart, TransactionType.Adjustment);
            if (dialog.ShowDialog() == true)
            {
                await LoadPartsAsync();
                if (CloudModeHelper.IsCloudApiMode())
                    await LoadPartFromApiAsync(_currentPart.PartId);
                else
                    LoadPartToForm(_allParts.First(p => p.PartId == _currentPart.PartId));
            }
        }

        private void ViewHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPart == null)
            {
                MessageBox.Show("Please select a part first.", "No Part Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // History opens as a modal window for the current part and needs no refresh
            // afterwards.
            var historyWindow = new StockHistoryWindow(_currentPart);
            historyWindow.ShowDialog();
        }

        #endregion

        #region Cloud API Helper Methods

        /// <summary>
        /// Load a single part from Cloud API for editing
        /// </summary>
        private async Task LoadPartFromApiAsync(int partId)
        {
            // Example: selecting part A takes token 4, then selecting B takes 5; when A's reply
            // arrives 4 ≠ 5, so it is dropped and only B fills the form. Errors are still shown
            // even for a superseded request.
            var request = ++_partLoadRequest;
            try
            {
                var detail = await _tenantApiClient.GetInventoryPartAsync(partId);
                if (request != _partLoadRequest)
                    return; // another part was selected, or Add Part pressed, while this one loaded
                var part = MapDetailToPart(detail);
                LoadPartToForm(part);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading part: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Map InventoryPartSummaryDto to local InventoryPart model for grid display
        /// </summary>
        private static InventoryPart MapSummaryToPart(InventoryPartSummaryDto dto)
        {
            // Summaries carry no description or supplier part number, so in cloud mode the grid's
            // text search cannot match description text. `IsActive` is set to true because the
            // list holds only parts the API returned.
            return new InventoryPart
            {
                PartId = dto.PartId,
                PartNumber = dto.PartNumber,
                PartName = dto.PartName,
                Category = dto.Category,
                QuantityOnHand = dto.QuantityOnHand,
                MinimumStockLevel = dto.MinimumStockLevel,
                ReorderQuantity = dto.ReorderQuantity,
                Location = dto.Location,
                Supplier = dto.Supplier,
                CostPrice = dto.CostPrice,
                SellingPrice = dto.SellingPrice,
                CreatedDate = dto.CreatedDate,
                LastRestocked = dto.LastRestocked,
                IsActive = true
            };
        }

        /// <summary>
        /// Map InventoryPartDetailDto to local InventoryPart model for form editing
        /// </summary>
        private static InventoryPart MapDetailToPart(InventoryPartDetailDto dto)
        {
            // Blank or whitespace text fields become null, the same convention `SavePart_Click`
            // uses when it stores optional fields.
            return new InventoryPart
            {
                PartId = dto.PartId,
                PartNumber = dto.PartNumber,
                PartName = dto.PartName,
                Description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description,
                Category = dto.Category,
                CostPrice = dto.CostPrice,
                SellingPrice = dto.SellingPrice,
                QuantityOnHand = dto.QuantityOnHand,
                MinimumStockLevel = dto.MinimumStockLevel,
                ReorderQuantity = dto.ReorderQuantity,
                Location = string.IsNullOrWhiteSpace(dto.Location) ? null : dto.Location,
                Supplier = string.IsNullOrWhiteSpace(dto.Supplier) ? null : dto.Supplier,
                SupplierPartNumber = string.IsNullOrWhiteSpace(dto.SupplierPartNumber) ? null : dto.SupplierPartNumber,
                IsActive = dto.IsActive,
                CreatedDate = dto.CreatedDate,
                LastRestocked = dto.LastRestocked
            };
        }

        #endregion
    }
}
