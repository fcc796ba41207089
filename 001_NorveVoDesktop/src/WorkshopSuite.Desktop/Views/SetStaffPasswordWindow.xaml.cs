using System;
using System.Windows;
using NorveVo.Core.Data;
using WorkshopSuite.Helpers;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    /// <summary>
    /// Dialog for setting a staff member's sign-in password.
    /// </summary>
    public partial class SetStaffPasswordWindow : Window
    {
        private readonly int _staffId;
        /// <summary>
        /// The client lives as long as the window and is disposed in OnClosed.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();

        public SetStaffPasswordWindow(int staffId)
        {
            InitializeComponent();
            _staffId = staffId;
            Loaded += (_, _) => NewPasswordBox.Focus();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var password = NewPasswordBox.Password;
            // Whitespace-only input is rejected. Otherwise the password is used exactly as typed,
            // with no trimming.
            if (string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Enter a password.", "Set Password", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (password != ConfirmPasswordBox.Password)
            {
                MessageBox.Show("The passwords do not match.", "Set Password", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // In cloud mode the API stores the password. Locally it is hashed with
                // PasswordHelper before saving.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    await _tenantApiClient.SetStaffPasswordAsync(_staffId, password);
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    var staff = context.Staff.Find(_staffId);
                    if (staff == null)
                    {
                        MessageBox.Show("Staff member not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    staff.PasswordHash = PasswordHelper.HashPassword(password);
                    context.SaveChanges();
                }

                MessageBox.Show("Password saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // StaffManagement reloads its list only when DialogResult is true.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving password: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            _tenantApiClient.Dispose();
            base.OnClosed(e);
        }
    }
}
