/*
 * Adds or edits one staff member, either through TenantApiClient or directly against a local
 * WorkshopDbContext. CloudModeHelper.IsCloudApiMode picks the path, and it is asked again at load,
 * validation and save. The constructor fills the role list from StaffRole. For an edit it leaves
 * reading the record to the Loaded event, where LoadStaffDataAsync copies it into the form; an API
 * record is first mapped into a Staff entity. Save_Click runs ValidateForm, then either sends a
 * StaffUpsertDto to the API or creates or updates the local entity, closing with DialogResult true
 * on success.
 */
using System;
using System.Linq;
using System.Windows;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    /// <summary>
    /// Dialog for adding or editing a staff member.
    /// </summary>
    public partial class AddEditStaffWindow : System.Windows.Window
    {
        /// <summary>
        /// A null value means add mode, and a value means edit mode. It decides the header text,
        /// whether a record is loaded, whether save updates or creates, and which row the username
        /// check skips.
        /// </summary>
        private int? _staffId;
        /// <summary>
        /// One client per window serves both loading and saving in cloud mode.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();

        public AddEditStaffWindow(int? staffId = null)
        {
            InitializeComponent();
            _staffId = staffId;
            // Roles are loaded here, before LoadStaffDataAsync runs on Loaded and sets
            // SelectedItem to the member's role, so that a matching item exists to select.
            LoadRoles();

            if (_staffId.HasValue)
            {
                HeaderText.Text = "Edit Staff Member";
            }
            else
            {
                HeaderText.Text = "Add Staff Member";
                // A new member's hire date defaults to the current date and time. An edit takes
                // the date from the loaded record instead.
                HireDatePicker.SelectedDate = System.DateTime.Now;
            }

            // The record is loaded asynchronously once the window has loaded rather than in the
            // constructor. LoadStaffDataAsync handles its own exceptions, because nothing awaits
            // this handler.
            Loaded += async (_, _) =>
            {
                if (_staffId.HasValue)
                {
                    await LoadStaffDataAsync();
                }
            };
        }

        private void LoadRoles()
        {
            RoleCombo.Items.Clear();
            // Every StaffRole value is added, in order of the underlying values, and the first is
            // preselected, so a new member starts with that role.
            foreach (StaffRole role in Enum.GetValues(typeof(StaffRole)))
            {
                RoleCombo.Items.Add(role);
            }
            RoleCombo.SelectedIndex = 0;
        }

        private async System.Threading.Tasks.Task LoadStaffDataAsync()
        {
            try
            {
                NorveVo.Core.Models.Staff staff;

                // Both branches produce a Staff entity, so the code that fills the form below is
                // shared. An API detail is converted by MapStaffDetailToEntity.
                if (WorkshopSuite.Services.CloudModeHelper.IsCloudApiMode())
                {
                    var detail = await _tenantApiClient.GetStaffDetailAsync(_staffId.Value);
                    staff = MapStaffDetailToEntity(detail);
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // Find looks the row up by primary key and returns null when no row has that
                    // id.
                    staff = context.Staff.Find(_staffId.Value);
                }

                // A missing record closes the dialog without setting DialogResult, so ShowDialog
                // returns false to the caller.
                if (staff == null)
                {
                    System.Windows.MessageBox.Show("Staff member not found!", "Error",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    Close();
                    return;
                }

                FirstNameBox.Text = staff.FirstName;
                LastNameBox.Text = staff.LastName;
                EmailBox.Text = staff.Email;
                PhoneBox.Text = staff.PhoneNumber;
                // Selecting by value works because the combo box holds StaffRole values themselves
                // rather than strings.
                RoleCombo.SelectedItem = staff.Role;
                UsernameBox.Text = staff.Username;
                // F2 shows the rate with two decimals in the current culture; for example, 12.5
                // becomes 12.50.
                HourlyRateBox.Text = staff.HourlyRate.ToString("F2");
                HireDatePicker.SelectedDate = staff.HireDate;
                IsActiveCheck.IsChecked = staff.IsActive;
                CanLoginCheck.IsChecked = staff.CanLogin;
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Error loading staff data: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // ValidateForm has already checked that the hourly rate parses and is not negative,
            // which the decimal.Parse calls below depend on.
            if (!ValidateForm())
                return;

            try
            {
                if (WorkshopSuite.Services.CloudModeHelper.IsCloudApiMode())
                {
                    // Blank optional fields are sent to the API as null. The local path below
                    // stores the trimmed text instead, which can be an empty string.
                    var dto = new WorkshopSuite.Models.StaffUpsertDto
                    {
                        FirstName = FirstNameBox.Text.Trim(),
                        LastName = LastNameBox.Text.Trim(),
                        Email = string.IsNullOrWhiteSpace(EmailBox.Text) ? null : EmailBox.Text.Trim(),
                        PhoneNumber = string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim(),
                        Role = (StaffRole)RoleCombo.SelectedItem,
                        Username = string.IsNullOrWhiteSpace(UsernameBox.Text) ? null : UsernameBox.Text.Trim(),
                        HourlyRate = decimal.Parse(HourlyRateBox.Text),
                        HireDate = HireDatePicker.SelectedDate ?? System.DateTime.Now,
                        IsActive = IsActiveCheck.IsChecked ?? false,
                        CanLogin = CanLoginCheck.IsChecked ?? false
                    };

                    // The id decides between update and create. The DTO carries no staff number,
                    // while the local path generates one for new records.
                    if (_staffId.HasValue)
                    {
                        await _tenantApiClient.UpdateStaffAsync(_staffId.Value, dto);
                    }
                    else
                    {
                        await _tenantApiClient.CreateStaffAsync(dto);
                    }
                }
                else
                {
                    // The lookup or insert and the later SaveChanges use this same context, so a
                    // newly added entity is written by that single save.
                    using var context = new WorkshopDbContext();
                    NorveVo.Core.Models.Staff staff;

                    if (_staffId.HasValue)
                    {
                        staff = context.Staff.Find(_staffId.Value);
                        // If no row has this id, the save stops with a message and the dialog
                        // stays open.
                        if (staff == null)
                        {
                            System.Windows.MessageBox.Show("Staff member not found!", "Error",
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // A staff number is assigned only on create, so an edit keeps the record's
                        // existing number.
                        staff = new NorveVo.Core.Models.Staff
                        {
                            StaffNumber = GenerateStaffNumber(context)
                        };
                        context.Staff.Add(staff);
                    }

                    staff.FirstName = FirstNameBox.Text.Trim();
                    staff.LastName = LastNameBox.Text.Trim();
                    staff.Email = EmailBox.Text.Trim();
                    staff.PhoneNumber = PhoneBox.Text.Trim();
                    staff.Role = (StaffRole)RoleCombo.SelectedItem;
                    staff.Username = UsernameBox.Text.Trim();
                    staff.HourlyRate = decimal.Parse(HourlyRateBox.Text);
                    staff.HireDate = HireDatePicker.SelectedDate ?? System.DateTime.Now;
                    staff.IsActive = IsActiveCheck.IsChecked ?? false;
                    staff.CanLogin = CanLoginCheck.IsChecked ?? false;

                    context.SaveChanges();
                }

                System.Windows.MessageBox.Show("Staff member saved successfully!", "Success",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show($"Error saving staff member: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private string GenerateStaffNumber(WorkshopDbContext context)
        {
            // Takes the greatest staff number beginning with "STF-" in string order and adds one.
            // For example, a last number of "STF-007" gives 8 and returns "STF-008". With no
            // matching row, or a suffix that does not parse as an integer, numbering starts at 1.
            var lastStaff = context.Staff.Where(s => s.StaffNumber.StartsWith("STF-")).OrderByDescending(s => s.StaffNumber).FirstOrDefault();
            var nextNumber = 1;

            if (lastStaff != null && !string.IsNullOrEmpty(lastStaff.StaffNumber))
            {
                if (int.TryParse(lastStaff.StaffNumber.Replace("STF-", ""), out int parsed))
                {
                    nextNumber = parsed + 1;
                }
            }

            // D3 pads to at least three digits, and larger numbers are written in full: 1000 gives
            // "STF-1000".
            return $"STF-{nextNumber:D3}";
        }

        /// <summary>
        /// Checks run in field order and stop at the first failure, which shows a warning and moves
        /// focus to the field concerned.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(FirstNameBox.Text))
            {
                System.Windows.MessageBox.Show("Please enter the first name.", "Validation Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                FirstNameBox.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(LastNameBox.Text))
            {
                System.Windows.MessageBox.Show("Please enter the last name.", "Validation Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                LastNameBox.Focus();
                return false;
            }

            // The rate must parse in the current culture and be zero or more. "abc" and "-1" fail,
            // while "0" passes.
            if (!decimal.TryParse(HourlyRateBox.Text, out decimal rate) || rate < 0)
            {
                System.Windows.MessageBox.Show("Please enter a valid hourly rate.", "Validation Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                HourlyRateBox.Focus();
                return false;
            }

            // Check username uniqueness (only for non-cloud mode where we have full local DB access)
            if (!string.IsNullOrWhiteSpace(UsernameBox.Text) &&
                !WorkshopSuite.Services.CloudModeHelper.IsCloudApiMode())
            {
                using var context = new WorkshopDbContext();
                // Comparing with the nullable _staffId skips the record being edited. In add mode
                // _staffId is null, so any row with this username counts as a clash.
                var existingUser = context.Staff.FirstOrDefault(s =>
                    s.Username == UsernameBox.Text.Trim() && s.StaffId != _staffId);
                if (existingUser != null)
                {
                    System.Windows.MessageBox.Show("This username is already taken. Please choose another.",
                        "Validation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    UsernameBox.Focus();
                    return false;
                }
            }

            return true;
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static NorveVo.Core.Models.Staff MapStaffDetailToEntity(WorkshopSuite.Models.StaffDetailDto detail)
        {
            // Copies the id, the staff number and the fields the form shows into a new entity that
            // is not attached to any context.
            return new NorveVo.Core.Models.Staff
            {
                StaffId = detail.StaffId,
                FirstName = detail.FirstName,
                LastName = detail.LastName,
                StaffNumber = detail.StaffNumber,
                Email = detail.Email,
                PhoneNumber = detail.PhoneNumber,
                Role = detail.Role,
                HireDate = detail.HireDate,
                IsActive = detail.IsActive,
                CanLogin = detail.CanLogin,
                Username = detail.Username,
                HourlyRate = detail.HourlyRate
            };
        }
    }
}
