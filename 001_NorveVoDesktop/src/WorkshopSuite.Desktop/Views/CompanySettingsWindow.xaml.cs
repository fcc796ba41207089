/*
 * Loads the company's name, address, tax number, logo and SMTP settings into the form and writes
 * them back. On load the local database fills every field first, and in cloud mode the tenant API
 * then replaces the name and logo. The logo is kept as base64 text in _logoBase64, which SetLogo
 * keeps in step with the preview. Saving checks the name and port, updates the tenant API in cloud
 * mode, and then always writes all the fields to the local settings row.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite.Views
{
    /// <summary>
    /// Edits the company details shown on the dashboard, invoices and reports, and the invoice email settings.
    /// </summary>
    public partial class CompanySettingsWindow : Window
    {
        /// <summary>
        /// One client for the lifetime of the window, disposed in OnClosed.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();
        /// <summary>
        /// The logo that Save writes; null when there is none or it could not be decoded.
        /// </summary>
        private string? _logoBase64;

        public CompanySettingsWindow()
        {
            InitializeComponent();
            // Load errors are caught inside LoadSettingsAsync, so they do not escape this async
            // handler.
            Loaded += async (_, _) => await LoadSettingsAsync();
        }

        private async System.Threading.Tasks.Task LoadSettingsAsync()
        {
            try
            {
                using (var context = new WorkshopDbContext())
                {
                    // Only the first settings row is read; when there is none, the fields keep
                    // their defaults.
                    var settings = await context.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                    if (settings != null)
                    {
                        CompanyNameBox.Text = settings.CompanyName ?? string.Empty;
                        AddressBox.Text = settings.Address ?? string.Empty;
                        CityBox.Text = settings.City ?? string.Empty;
                        ProvinceBox.Text = settings.Province ?? string.Empty;
                        PostalCodeBox.Text = settings.PostalCode ?? string.Empty;
                        PhoneBox.Text = settings.Phone ?? string.Empty;
                        GstHstBox.Text = settings.GstHstRegistrationNumber ?? string.Empty;
                        SmtpServerBox.Text = settings.SmtpServer ?? string.Empty;
                        SmtpPortBox.Text = settings.SmtpPort.ToString();
                        SmtpUseSslCheck.IsChecked = settings.SmtpUseSsl;
                        SmtpUsernameBox.Text = settings.SmtpUsername ?? string.Empty;
                        SmtpPasswordBox.Password = settings.SmtpPassword ?? string.Empty;
                        SmtpFromEmailBox.Text = settings.SmtpFromEmail ?? string.Empty;
                        SetLogo(settings.LogoBase64);
                    }
                }

                // Runs after the local values are loaded, so the tenant's name and logo take
                // precedence.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    var company = await _tenantApiClient.GetCompanySettingsAsync();
                    CompanyNameBox.Text = company.CompanyName;
                    SetLogo(company.LogoBase64);
                }

                // The placeholder name is cleared, so Save makes the user enter a real one.
                if (CompanyNameBox.Text == "Your Company Name")
                {
                    CompanyNameBox.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading company settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChooseLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // A read error shows a warning and keeps the current logo; image data that cannot
                // be decoded is handled inside SetLogo.
                SetLogo(Convert.ToBase64String(File.ReadAllBytes(dialog.FileName)));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to read the image: {ex.Message}", "Logo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RemoveLogo_Click(object sender, RoutedEventArgs e)
        {
            SetLogo(null);
        }

        private void SetLogo(string? logoBase64)
        {
            // Blank text counts as no logo.
            _logoBase64 = string.IsNullOrWhiteSpace(logoBase64) ? null : logoBase64;
            // Cleared first, so a failed decode leaves no stale preview.
            LogoPreview.Source = null;
            if (_logoBase64 == null)
            {
                return;
            }

            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(_logoBase64));
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit, which is needed because the stream
                // is disposed when this block ends; Freeze makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                LogoPreview.Source = bitmap;
            }
            catch
            {
                // Invalid base64 or unreadable image data drops the logo, so Save stores no logo
                // rather than the bad data.
                _logoBase64 = null;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var companyName = CompanyNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(companyName))
            {
                MessageBox.Show("Please enter the company name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The port must parse as an integer above zero.
            if (!int.TryParse(SmtpPortBox.Text, out var smtpPort) || smtpPort <= 0)
            {
                MessageBox.Show("Please enter a valid SMTP port.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // If the API update throws, the catch below reports it and the local row is not
                // written.
                if (CloudModeHelper.IsCloudApiMode())
                {
                    await _tenantApiClient.UpdateCompanySettingsAsync(new CompanySettingsDto
                    {
                        CompanyName = companyName,
                        LogoBase64 = _logoBase64
                    });
                }

                // The address and email settings are kept on this desktop (invoices and email read them here)
                using var context = new WorkshopDbContext();
                // The query is tracked (no AsNoTracking), so the property changes below are saved;
                // a new row is added when none exists.
                var settings = await context.CompanySettings.FirstOrDefaultAsync();
                if (settings == null)
                {
                    settings = new CompanySettings();
                    context.CompanySettings.Add(settings);
                }

                settings.CompanyName = companyName;
                settings.LogoBase64 = _logoBase64;
                settings.Address = NullIfEmpty(AddressBox.Text);
                settings.City = NullIfEmpty(CityBox.Text);
                settings.Province = NullIfEmpty(ProvinceBox.Text);
                settings.PostalCode = NullIfEmpty(PostalCodeBox.Text);
                settings.Phone = NullIfEmpty(PhoneBox.Text);
                settings.GstHstRegistrationNumber = NullIfEmpty(GstHstBox.Text);
                settings.SmtpServer = NullIfEmpty(SmtpServerBox.Text);
                settings.SmtpPort = smtpPort;
                settings.SmtpUseSsl = SmtpUseSslCheck.IsChecked == true;
                settings.SmtpUsername = NullIfEmpty(SmtpUsernameBox.Text);
                // The password is stored untrimmed, unlike the other fields, and an empty box
                // stores null.
                settings.SmtpPassword = string.IsNullOrEmpty(SmtpPasswordBox.Password) ? null : SmtpPasswordBox.Password;
                settings.SmtpFromEmail = NullIfEmpty(SmtpFromEmailBox.Text);
                settings.LastUpdated = DateTime.Now;
                await context.SaveChangesAsync();

                MessageBox.Show("Company settings saved successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult requires the window to be shown with ShowDialog, and it
                // tells the caller that the settings were saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving company settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Blank text becomes null and other text is trimmed, so "  Main St " becomes "Main St".
        /// </summary>
        private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        protected override void OnClosed(EventArgs e)
        {
            // Releases the API client created with the window.
            _tenantApiClient.Dispose();
            base.OnClosed(e);
        }
    }
}
