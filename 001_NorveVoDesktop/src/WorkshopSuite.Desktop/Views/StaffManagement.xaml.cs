/*
 * Shows a window listing staff members and filters that list in memory by search text, role and
 * active status. The list is loaded from the tenant API when cloud mode is on, or from the local
 * database otherwise, and is ordered by staff number either way. Each load ends in ApplyFilters,
 * which rebinds the grid and refreshes the count text. The list and the three filter strings held
 * in fields are the state that every handler reads. Row actions take the staff id from the
 * sender's Tag, check the user's role where needed, and open a modal dialog or ask for
 * confirmation. They reload the whole list once the action succeeds, and deactivation only clears
 * IsActive.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using FrameworkElement = System.Windows.FrameworkElement;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace WorkshopSuite.Views
{
    public partial class StaffManagement : Window
    {
        /// <summary>
        /// Stays null until the first load finishes; ApplyFilters and UpdateStaffCount return early
        /// while it is null, and the PIN and cloud-mode deactivate actions look staff up in it.
        /// </summary>
        private List<Staff> _allStaff;
        /// <summary>
        /// Holds the raw search box text, which can be the placeholder string; ApplyFilters treats
        /// that string as no search.
        /// </summary>
        private string _currentSearchText = "";
        /// <summary>
        /// The "All Roles" and "All Status" values switch their filters off; the combo handlers
        /// replace them with the selected item's Content text.
        /// </summary>
        private string _selectedRole = "All Roles";
        private string _selectedStatus = "All Status";
        /// <summary>
        /// One client per window, used for loading and for deactivation when cloud mode is on.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();

        public StaffManagement()
        {
            InitializeComponent();
            // LoadStaffData is async void, so the constructor does not wait for it: the grid fills
            // once the load completes, and load errors appear as a message box rather than an
            // exception.
            LoadStaffData();
        }

        private async void LoadStaffData()
        {
            try
            {
                // Cloud mode is checked again on every load, so each reload follows the current
                // setting.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var summaries = await _tenantApiClient.GetStaffAsync();
                    // API summaries are mapped into Staff objects so that filtering, grid binding
                    // and the action handlers work the same way in both modes.
                    _allStaff = summaries
                        .Select(MapStaffSummaryToEntity)
                        .OrderBy(s => s.StaffNumber)
                        .ToList();
                }
                else
                {
                    // A new context is created for this query and disposed right after it.
                    using (var context = new WorkshopDbContext())
                    {
                        _allStaff = await context.Staff
                            .OrderBy(s => s.StaffNumber)
                            .ToListAsync();
                    }
                }
                ApplyFilters();
                UpdateStaffCount();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading staff: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyFilters()
        {
            // Null before the first load completes or after a failed load.
            if (_allStaff == null) return;

            IEnumerable<Staff> filtered = _allStaff.AsEnumerable();

            // Apply search filter
            if (!string.IsNullOrWhiteSpace(_currentSearchText) &&
                _currentSearchText != "Search by name, email, or phone...")
            {
                // The placeholder string is skipped because the box holds it whenever it is empty
                // and unfocused. The comparison lowercases both sides, so "ANN" matches "Joanne".
                // A null Email, PhoneNumber or Username counts as no match, and phone numbers are
                // compared without lowercasing.
                var search = _currentSearchText.ToLower();
                filtered = filtered.Where(s =>
                    s.FirstName.ToLower().Contains(search) ||
                    s.LastName.ToLower().Contains(search) ||
                    (s.Email?.ToLower().Contains(search) ?? false) ||
                    (s.PhoneNumber?.Contains(search) ?? false) ||
                    s.StaffNumber.ToLower().Contains(search) ||
                    (s.Username?.ToLower().Contains(search) ?? false));
            }

            // Apply role filter
            if (_selectedRole != "All Roles")
            {
                // Spaces are removed so that a display text such as "Senior Technician" equals the
                // enum name "SeniorTechnician" produced by ToString.
                filtered = filtered.Where(s => s.Role.ToString() == _selectedRole.Replace(" ", ""));
            }

            // Apply status filter
            if (_selectedStatus == "Active")
            {
                // Any status value other than "Active" or "Inactive", such as "All Status", leaves
                // the status filter off.
                filtered = filtered.Where(s => s.IsActive);
            }
            else if (_selectedStatus == "Inactive")
            {
                filtered = filtered.Where(s => !s.IsActive);
            }

            // Materialised once so that the grid and the count share one list, instead of the
            // deferred Where chain running twice.
            var result = filtered.ToList();
            StaffDataGrid.ItemsSource = result;
            UpdateStaffCount(result.Count);
        }

        /// <summary>
        /// A null filteredCount means "show the total".
        /// </summary>
        private void UpdateStaffCount(int? filteredCount = null)
        {
            if (_allStaff == null) return;

            int totalCount = _allStaff.Count;
            int displayCount = filteredCount ?? totalCount;

            // Example: with 12 loaded and 5 matching, the text reads "Showing 5 of 12 staff
            // members". The plural follows the total, so 1 matching of 12 still ends in "members".
            if (displayCount == totalCount)
            {
                StaffCountText.Text = $"Showing {totalCount} staff member{(totalCount != 1 ? "s" : "")}";
            }
            else
            {
                StaffCountText.Text = $"Showing {displayCount} of {totalCount} staff member{(totalCount != 1 ? "s" : "")}";
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This also fires when the focus handlers swap the placeholder in or out; ApplyFilters
            // ignores the placeholder, so that swap does not filter anything.
            _currentSearchText = SearchBox.Text;
            ApplyFilters();
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is stored as real text in the box. It is cleared on focus and
            // restored in grey on blur. This string must stay identical to the one checked in
            // ApplyFilters.
            if (SearchBox.Text == "Search by name, email, or phone...")
            {
                SearchBox.Text = "";
                SearchBox.Foreground = Brushes.Black;
            }
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = "Search by name, email, or phone...";
                SearchBox.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            }
        }

        private void RoleFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If nothing is selected, or the selection is not a ComboBoxItem, the filter is left
            // unchanged.
            if (RoleFilterCombo.SelectedItem is ComboBoxItem item)
            {
                _selectedRole = item.Content.ToString();
                ApplyFilters();
            }
        }

        private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StatusFilterCombo.SelectedItem is ComboBoxItem item)
            {
                _selectedStatus = item.Content.ToString();
                ApplyFilters();
            }
        }

        private void StaffDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void AddStaff_Click(object sender, RoutedEventArgs e)
        {
            // The parameterless constructor opens the dialog for a new staff member. The list
            // reloads only when the dialog returns true.
            var addWindow = new AddEditStaffWindow();
            if (addWindow.ShowDialog() == true)
            {
                LoadStaffData();
            }
        }

        private void EditStaff_Click(object sender, RoutedEventArgs e)
        {
            // A sender whose Tag is missing or is not an int makes the click do nothing.
            var staffId = ExtractStaffId(sender);
            if (staffId is null)
            {
                return;
            }

            var editWindow = new AddEditStaffWindow(staffId.Value);
            if (editWindow.ShowDialog() == true)
            {
                LoadStaffData();
            }
        }

        private async void DeleteStaff_Click(object sender, RoutedEventArgs e)
        {
            var staffId = ExtractStaffId(sender);
            if (staffId is null)
            {
                return;
            }

            try
            {
                Staff staff;
                // In cloud mode the record is taken from the already loaded list. In local mode
                // the row is read fresh from the database.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    staff = _allStaff?.FirstOrDefault(s => s.StaffId == staffId.Value);
                }
                else
                {
                    // The using declaration disposes this context at the end of the else block,
                    // before the confirmation dialog appears.
                    using var context = new WorkshopDbContext();
                    staff = await context.Staff.FindAsync(staffId.Value);
                }
                if (staff == null)
                {
                    MessageBox.Show("Staff member not found!", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The confirmation names the person, number and role. Only Yes continues; any
                // other answer leaves the record untouched.
                var result = MessageBox.Show(
                    $"Are you sure you want to deactivate {staff.FullName}?\n\n" +
                    $"Staff #: {staff.StaffNumber}\n" +
                    $"Role: {staff.Role}\n\n" +
                    "This will mark them as inactive but keep their records.",
                    "Confirm Deactivation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    if (CloudModeHelper.IsCloudApiMode())
                    {
                        // Deactivation goes through the API in cloud mode. Locally, the row is
                        // fetched again in a new context because the first one is already
                        // disposed.
                        await _tenantApiClient.DeactivateStaffAsync(staff.StaffId);
                    }
                    else
                    {
                        using var context = new WorkshopDbContext();
                        var staffEntity = await context.Staff.FindAsync(staffId.Value);
                        // The row can disappear while the confirmation is open, so it is checked
                        // again here before being changed.
                        if (staffEntity == null)
                        {
                            MessageBox.Show("Staff member not found!", "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        staffEntity.IsActive = false;
                        await context.SaveChangesAsync();
                    }
                    MessageBox.Show($"{staff.FullName} has been deactivated successfully!",
                        "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloading refreshes the grid and count; with the "Active" status filter on,
                    // the deactivated row drops out of view.
                    LoadStaffData();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deactivating staff: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetPassword_Click(object sender, RoutedEventArgs e)
        {
            var staffId = ExtractStaffId(sender);
            if (staffId is null)
            {
                return;
            }

            // The role comes from Application.Current.Properties. A missing or non-string value
            // counts as denied. Owner or Manager are accepted in any letter case.
            if (Application.Current.Properties["CurrentUserRole"] is not string role ||
                (!string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Only owners or managers can set staff passwords.",
                    "Access Denied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var window = new SetStaffPasswordWindow(staffId.Value);
            if (window.ShowDialog() == true)
            {
                LoadStaffData();
            }
        }

        private void GeneratePin_Click(object sender, RoutedEventArgs e)
        {
            var staffId = ExtractStaffId(sender);
            if (staffId is null)
            {
                return;
            }

            // Only Owner is accepted here, compared without regard to case; a missing or
            // non-string role is denied.
            if (Application.Current.Properties["CurrentUserRole"] is not string role ||
                !string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Only the shop owner can generate technician PINs.",
                    "Access Denied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Both modes use the loaded list, so a staff member not in the last load cannot be
            // found.
            var staff = _allStaff?.FirstOrDefault(s => s.StaffId == staffId.Value);
            if (staff == null)
            {
                MessageBox.Show("Unable to locate that staff member.", "Staff Management",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only Technician and SeniorTechnician can get a PIN; every other role gets an
            // information message instead.
            if (staff.Role is not StaffRole.Technician and not StaffRole.SeniorTechnician)
            {
                MessageBox.Show("PINs can only be generated for technician roles.",
                    "Staff Management",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = new GenerateTechnicianPinWindow(staff);
            if (dialog.ShowDialog() == true)
            {
                LoadStaffData();
            }
        }

        private void StaffActionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo itself is passed on as the sender, so its Tag must carry the staff id that
            // ExtractStaffId reads.
            if (sender is not ComboBox combo || combo.SelectedItem is not ComboBoxItem item)
                return;

            var tag = item.Tag as string;
            if (string.IsNullOrWhiteSpace(tag))
                return;

            // An unknown tag runs no action, but the combo is still reset below.
            switch (tag)
            {
                case "Edit":
                    EditStaff_Click(combo, new RoutedEventArgs());
                    break;
                case "Password":
                    SetPassword_Click(combo, new RoutedEventArgs());
                    break;
                case "Pin":
                    GeneratePin_Click(combo, new RoutedEventArgs());
                    break;
                case "Deactivate":
                    // DeleteStaff_Click is async void and is not awaited, so the reset below can
                    // run before the deactivation finishes.
                    DeleteStaff_Click(combo, new RoutedEventArgs());
                    break;
            }

            // Resetting to the first item lets the same action be chosen again. The handler is
            // detached during the reset so that this selection change does not re-enter it.
            combo.SelectionChanged -= StaffActionCombo_SelectionChanged;
            combo.SelectedIndex = 0;
            combo.SelectionChanged += StaffActionCombo_SelectionChanged;
        }

        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static Staff MapStaffSummaryToEntity(StaffSummaryDto dto)
        {
            // Example: "Mary Ann Smith" becomes first name "Mary" and last name "Ann Smith"; a
            // single word becomes the first name with an empty last name.
            var (firstName, lastName) = SplitName(dto.FullName);

            // The role is parsed without regard to case. A null or unknown role string falls back
            // to Technician.
            return new Staff
            {
                StaffId = dto.StaffId,
                StaffNumber = dto.StaffNumber,
                FirstName = firstName,
                LastName = lastName,
                Email = dto.Email,
                PhoneNumber = dto.PhoneNumber,
                Role = Enum.TryParse<StaffRole>(dto.Role, true, out var parsedRole) ? parsedRole : StaffRole.Technician,
                IsActive = dto.IsActive,
                CanLogin = dto.CanLogin,
                HireDate = dto.HireDate,
                HourlyRate = dto.HourlyRate
            };
        }

        private static (string FirstName, string LastName) SplitName(string? fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return (string.Empty, string.Empty);
            }

            // Splits at the first space into at most two parts, so everything after the first word
            // stays together as the last name.
            var parts = fullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2
                ? (parts[0], parts[1])
                : (parts[0], string.Empty);
        }

        private static int? ExtractStaffId(object sender)
        {
            // Only a boxed int Tag is accepted; a Tag such as the string "5" returns null.
            if (sender is FrameworkElement element && element.Tag is int id)
            {
                return id;
            }

            return null;
        }
    }
}
