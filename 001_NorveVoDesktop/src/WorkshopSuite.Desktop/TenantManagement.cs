/*
 * Two dialogs deal with the shop's account state: one is shown when the account is suspended and
 * offers a support page or closing, and the other runs first-time setup. The setup dialog takes a
 * slug and an onboarding code and asks CloudTenantRegistryClient to resolve them. It rejects a
 * missing or inactive result. For an active tenant it first awaits
 * TenantStorageSyncService.Instance with a new TenantStorageConfiguration, then writes the tenant
 * details into the first CompanySettings row. It then reports success and closes with DialogResult
 * true.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Services;

namespace WorkshopSuite
{
    /// <summary>
    /// Window shown when the shop's account is suspended.
    /// </summary>
    public partial class TenantSuspendedWindow :  Window
    {
        public TenantSuspendedWindow()
        {
            InitializeComponent();
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the system so its default browser opens it.
                // If the launch throws for any reason, the same address is shown in a message box
                // instead.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://norvevo.example/support",
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show("Please visit https://norvevo.example/support for assistance.", "Support",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Window shown during first-run tenant setup.
    /// User must enter their unique shop slug and onboarding code.
    /// </summary>
    public partial class TenantVerificationWindow :  Window
    {
        public TenantVerificationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Verifies the shop with the registry and stores its configuration.
        /// </summary>
        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            // Both values are trimmed. The null-conditional operator keeps a null Text from
            // throwing, and the whitespace check below then rejects it.
            var slug = SlugTextBox.Text?.Trim();
            var context = OnboardingCodeTextBox.Text?.Trim();

            if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(context))
            {
                MessageBox.Show(
                    "Please enter both the shop slug and onboarding code.",
                    "Missing Information",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The button stays disabled for the whole verification, so a click or the Enter
                // handler, which checks IsEnabled, cannot start a second one. The finally block
                // re-enables it on every path, including the early returns inside the try.
                VerifyButton.IsEnabled = false;
                StatusTextBlock.Text = "Verifying shop with NorveVo registry...";
                StatusTextBlock.Visibility = Visibility.Visible;

                // Call the registry client to resolve the tenant
                var registryClient = new CloudTenantRegistryClient();
                // A TenantRegistryException thrown from here is shown with its own message. Any
                // other exception gets a generic message that includes its details.
                var result = await registryClient.ResolveTenantAsync(slug, context);

                // A null result means no shop matched the slug. A result that exists but is not
                // active is handled separately below.
                if (result == null)
                {
                    MessageBox.Show(
                        "We could not find a shop with that slug. " +
                        "Please confirm the value from your onboarding email.",
                        "Shop Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    return;
                }

                // Only an active tenant gets past this point. The configuration built next uses
                // "Local" when StorageMode is blank. UseApiStorage is true only for "CloudS3" or
                // "S3" in any letter case: "s3" gives true, while "Local" or a blank mode gives
                // false. The onboarding code stored is the text the user typed, not a value from
                // the result.
                if (!result.IsActive)
                {
                    MessageBox.Show(
                        "We could not verify this shop, or the account is not active.\n\n" +
                        "Please confirm your slug and code, or contact support.",
                        "Verification Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    StatusTextBlock.Visibility = Visibility.Collapsed;
                    return;
                }

                // Build the storage configuration from the resolved tenant.
                var configuration = new TenantStorageConfiguration
                {
                    Slug = result.Slug,
                    OnboardingCode = context,
                    StorageMode = string.IsNullOrWhiteSpace(result.StorageMode) ? "Local" : result.StorageMode,
                    StorageBucket = result.StorageBucket,
                    StorageKeyPrefix = result.StorageKeyPrefix,
                    StorageRegion = result.StorageRegion,
                    UseApiStorage = string.Equals(result.StorageMode, "CloudS3", StringComparison.OrdinalIgnoreCase) || string.Equals(result.StorageMode, "S3", StringComparison.OrdinalIgnoreCase)
                };

                // Apply it through the storage sync service.
                await TenantStorageSyncService.Instance.UpdateConfigurationAsync(configuration);

                // Store the tenant details in CompanySettings.
                await PersistTenantSettingsAsync(result, slug, context);

                // Success is shown after the storage update and the settings save have both been
                // awaited. The settings save does not throw, so this message follows it whether or
                // not the write succeeded.
                MessageBox.Show(
                    $"Shop verified successfully.\n\n" +
                    $"{result.DisplayName} ({result.Slug})",
                    "Verification Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // A true DialogResult tells the code that opened this dialog that the tenant was
                // verified and its storage configured.
                DialogResult = true;
                Close();

            }
            catch (TenantRegistryException ex)
            {
                MessageBox.Show(ex.Message, "Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusTextBlock.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"An unexpected error occurred while verifying your shop.\n\nDetails: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                StatusTextBlock.Visibility = Visibility.Collapsed;
            }
            finally
            {
                VerifyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves the resolved tenant details to the company settings.
        /// </summary>
        private static async Task PersistTenantSettingsAsync(TenantResolveResult result,
            string slug, string onboardingCode)
        {
            try
            {
                // EnsureCreated builds the database and schema when none exists yet, so this can
                // run on first launch before anything else has been written. It does nothing when
                // the database already exists.
                using var context = new WorkshopDbContext();
                context.Database.EnsureCreated();
                var settings = await context.CompanySettings.FirstOrDefaultAsync();

                // Tenant details live in the first CompanySettings row. When the table is empty, a
                // new row is added and then filled below.
                if (settings == null)
                {
                    settings = new CompanySettings();
                    context.CompanySettings.Add(settings);
                }

                settings.TenantSlug = result.Slug;
                settings.TenantOnboardingCode = onboardingCode;
                settings.TenantStatus = result.Status;
                settings.TenantBillingStatus = result.BillingStatus;
                // A blank CanonicalHost from the registry keeps any host already stored rather
                // than clearing it.
                settings.TenantCanonicalHost = string.IsNullOrWhiteSpace(result.CanonicalHost)
                    ? settings.TenantCanonicalHost
                    : result.CanonicalHost;
                // The storage fields are copied exactly as returned, even when null. StorageMode
                // is stored without the "Local" default used for the sync configuration.
                settings.TenantStorageMode = result.StorageMode;
                settings.TenantStorageBucket = result.StorageBucket;
                settings.TenantStorageKeyPrefix = result.StorageKeyPrefix;
                settings.TenantStorageRegion = result.StorageRegion;
                settings.LastUpdated = DateTime.Now;

                await context.SaveChangesAsync();
            }
            catch
            {
                // Saving the settings is best-effort.
            }
        }

        /// <summary>
        /// Handles the Enter key in the text boxes to start verification.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter starts verification only while the button is enabled, so a keypress during a
            // running verification does not start another.
            if (e.Key == Key.Enter && VerifyButton.IsEnabled)
            {
                VerifyButton_Click(this, new RoutedEventArgs());
            }
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This launches the same support page, with the same message-box fallback, as the
                // suspended-account window.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://norvevo.example/support",
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show(
                    "Please visit https://norvevo.example/support for assistance.",
                    "Support",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }

}
