/*
 * Generates a technician PIN for one staff member, shows it, lets the user copy it, and stores it
 * on Save. In local mode a PIN is created as soon as the window loads, and Save hashes it with a
 * salt and writes it to that staff row. In cloud mode nothing is shown until Save, which asks the
 * server to generate and store a PIN and then displays it in the confirmation message.
 * DialogResult tells the caller whether a PIN was saved.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using WorkshopSuite.Core.Security;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Views
{
    public partial class GenerateTechnicianPinWindow : Window
    {
        private readonly Staff _staff;
        private readonly TenantApiClient _tenantApiClient = new();
        /// <summary>
        /// Holds the plain PIN currently displayed. It stays empty in cloud mode until Save
        /// succeeds.
        /// </summary>
        private string _currentPin = string.Empty;

        public GenerateTechnicianPinWindow(Staff staff)
        {
            InitializeComponent();
            // A null staff member is rejected immediately, since every later step reads its
            // StaffId.
            _staff = staff ?? throw new ArgumentNullException(nameof(staff));
            StaffNameText.Text = staff.FullName;
            StaffRoleText.Text = staff.Role.ToString();

            // Generate initial PIN asynchronously
            Loaded += async (_, _) => await GenerateNewPinAsync();
        }

        private async Task GenerateNewPinAsync(bool save = false)
        {
            if (CloudModeHelper.IsCloudApiMode())
            {
                // The server stores each PIN it generates: ask for one only on Save, so Cancel keeps the technician's PIN
                _currentPin = save ? await _tenantApiClient.GenerateTechnicianPinAsync(_staff.StaffId) : string.Empty;
            }
            else
            {
                _currentPin = TechnicianPinHelper.GeneratePin(6);
            }

            PinDisplay.Text = _currentPin;
            // Clears any earlier copy message, so it never refers to a previous PIN.
            CopyResultText.Text = string.Empty;
        }

        private async void RegeneratePin_Click(object sender, RoutedEventArgs e)
        {
            // In cloud mode this only clears the display, because save is false.
            await GenerateNewPinAsync();
        }

        private void CopyPin_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied while the PIN is empty, which is always the case in cloud mode
            // before saving.
            if (string.IsNullOrEmpty(_currentPin)) return;

            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so failure becomes a message instead of an exception.
                Clipboard.SetText(_currentPin);
                CopyResultText.Text = "PIN copied to clipboard.";
            }
            catch
            {
                CopyResultText.Text = "Unable to copy PIN.";
            }
        }

        private async void SavePin_Click(object sender, RoutedEventArgs e)
        {
            // The empty-PIN check applies only to local mode, since cloud mode obtains its PIN
            // during the save itself.
            if (string.IsNullOrEmpty(_currentPin) && !CloudModeHelper.IsCloudApiMode())
            {
                MessageBox.Show("Generate a PIN before saving.", "Technician PIN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (CloudModeHelper.IsCloudApiMode())
                {
                    await GenerateNewPinAsync(save: true);
                }
                else
                {
                    using var context = new WorkshopDbContext();
                    // The staff row is reloaded in a new context so that only the tracked entity's
                    // PIN fields are updated.
                    var staffEntity = await context.Staff.FirstOrDefaultAsync(s => s.StaffId == _staff.StaffId);
                    if (staffEntity == null)
                    {
                        MessageBox.Show("Unable to locate that staff member.", "Technician PIN", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Only the hash and salt are persisted. The plain PIN exists only in memory
                    // and on screen.
                    var (hash, salt) = TechnicianPinHelper.HashPin(_currentPin);
                    staffEntity.TechnicianPinHash = hash;
                    staffEntity.TechnicianPinSalt = salt;
                    // The update time is recorded in UTC.
                    staffEntity.TechnicianPinUpdatedAt = DateTime.UtcNow;
                    await context.SaveChangesAsync();
                }

                // In both modes _currentPin now holds the saved PIN, so the confirmation can
                // display it.
                MessageBox.Show($"Technician PIN {_currentPin} saved. Share it securely with the technician.", "Technician PIN", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to save PIN: {ex.Message}", "Technician PIN", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller that no PIN was saved.
            DialogResult = false;
            Close();
        }
    }
}
