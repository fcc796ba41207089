/*
 * Runs a check-in dashboard window. It lists today's pending vehicle intakes, shows a QR code that
 * sends customers to the intake form, previews and downloads intake photos, and turns intakes into
 * work orders. Nearly every data operation branches on whether tenant cloud storage is enabled: if
 * it is, the code goes through the tenant API client and keeps the intake list and photo metadata
 * in fields; otherwise it reads the local workshop database and photo files under the
 * application-data folder. LoadIntakes runs once on load and then every 15 seconds, rebuilding the
 * grid, counters, status line and activity log, and it reselects the previously chosen intake. Row
 * buttons read the intake id from the clicked button's Tag, while the gallery and download actions
 * use the remembered grid selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using Microsoft.Data.Sqlite;

namespace WorkshopSuite.Views
{
    public partial class IntakeDashboard : Window
    {
        /// <summary>
        /// Computed once in the constructor, so changes to settings or to the tenant config file
        /// only take effect in a newly opened window.
        /// </summary>
        private readonly string _intakeUrl;
        /// <summary>
        /// The URL actually encoded in the QR code; GenerateQRCode overwrites it, and the enlarged
        /// QR window shows it as text.
        /// </summary>
        private string _resolvedIntakeUrl;
        /// <summary>
        /// Created in the constructor, started only after the first load in Window_Loaded, and
        /// stopped in Window_Closing.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        private HttpClient _httpClient;
        private readonly TenantApiClient _tenantApiClient;
        /// <summary>
        /// Id of the intake the user picked in the grid, kept across grid refreshes so the preview,
        /// gallery and download actions keep targeting the same intake; null when nothing is
        /// selected.
        /// </summary>
        private int? _selectedIntakeId;
        /// <summary>
        /// All of today's cloud intakes, processed ones included, from the last successful cloud
        /// load. View and Process look intakes up here instead of calling the API, so they see data
        /// as of the latest refresh.
        /// </summary>
        private List<IntakeSummaryDto> _cachedCloudIntakes = new();
        /// <summary>
        /// Photo metadata per intake id, filled by GetCloudPhotosAsync and kept for the lifetime of
        /// the window.
        /// </summary>
        private readonly Dictionary<int, List<IntakePhotoDto>> _photoCache = new();

        public IntakeDashboard()
        {
            // Must run first so that the named XAML elements exist before any later code touches
            // them.
            InitializeComponent();
            _httpClient = new HttpClient();
            _tenantApiClient = new TenantApiClient();
            _intakeUrl = ResolveIntakeUrl();
            _resolvedIntakeUrl = _intakeUrl;
            // DispatcherTimer raises Tick on the UI thread, so LoadIntakes can update controls
            // directly from the tick.
            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // The async lambda is fire-and-forget; LoadIntakes catches its own exceptions and
            // reports them in the status line, so a failed refresh does not stop the timer.
            _refreshTimer.Tick += async (s, e) => await LoadIntakes();
        }

        /// <summary>
        /// The QR code is generated first because it sets _resolvedIntakeUrl. The timer starts only
        /// after the first load has finished, so the initial fetch and the first tick cannot
        /// overlap.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GenerateQRCode();
            await LoadIntakes();
            _refreshTimer.Start();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The timer is stopped before the clients are disposed, so no further tick starts a
            // load against a disposed client.
            _refreshTimer?.Stop();
            _httpClient?.Dispose();
            _tenantApiClient?.Dispose();
        }

        private void GenerateQRCode()
        {
            try
            {
                // Blank _intakeUrl falls back to the configured or built-in fallback URL, and that
                // choice is recorded for the enlarged QR window.
                var intakeUrl = string.IsNullOrWhiteSpace(_intakeUrl) ? GetFallbackIntakeUrl() : _intakeUrl;
                _resolvedIntakeUrl = intakeUrl;
                IntakeUrlText.Text = intakeUrl;

                // Generate QR Code
                using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
                {
                    // ECC level Q lets the printed code still scan when part of it is smudged or
                    // covered, at the cost of a denser pattern.
                    using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(intakeUrl, QRCodeGenerator.ECCLevel.Q))
                    {
                        // GetGraphic(20) draws each QR module 20 pixels wide, which gives a large
                        // bitmap that scales down sharply into the Image controls.
                        using (QRCode qrCode = new QRCode(qrCodeData))
                        {
                            using System.Drawing.Bitmap qrCodeImage = qrCode.GetGraphic(20);
                            using (MemoryStream memory = new MemoryStream())
                            {
                                // WPF cannot display a System.Drawing bitmap directly, so it is
                                // encoded as PNG into memory and decoded again as a BitmapImage.
                                qrCodeImage.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                                // Save leaves the stream positioned at its end; without the
                                // rewind, BitmapImage would read no data.
                                memory.Position = 0;
                                
                                BitmapImage bitmapImage = new BitmapImage();
                                bitmapImage.BeginInit();
                                bitmapImage.StreamSource = memory;
                                // OnLoad decodes the whole image during EndInit, so the
                                // MemoryStream can be disposed when its using block ends without
                                // breaking the image.
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.EndInit();
                                // A frozen bitmap is immutable and can be shared; ShowQRCode_Click
                                // reuses this same Source in a second window.
                                bitmapImage.Freeze();
                                
                                QRCodeImage.Source = bitmapImage;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the QR image stays empty, but the dashboard keeps working.
                MessageBox.Show($"Error generating QR code: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Refreshes the whole dashboard from one of two sources, chosen by the cloud-storage flag,
        /// and reports any failure in the status line instead of throwing.
        /// </summary>
        private async System.Threading.Tasks.Task LoadIntakes()
        {
            try
            {
                StatusText.Text = "Loading...";
                
                // Cloud mode reads only from the API and returns early; local mode syncs first and
                // then queries the local database.
                if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
                {
                    // Cloud mode asks for the current UTC date, while local mode below uses the
                    // local date. For example, at 22:00 in a UTC-5 zone the UTC date is already
                    // the next day.
                    var todayUtc = DateTime.UtcNow.Date;
                    var cloudIntakes = await _tenantApiClient.GetTodaysIntakesAsync(todayUtc);
                    // Sorted newest first, so Take(10) further down yields the ten most recent
                    // intakes for the activity log.
                    var allIntakes = cloudIntakes.OrderByDescending(i => i.SubmittedAt).ToList();
                    _cachedCloudIntakes = allIntakes;
                    var pendingIntakes = allIntakes.Where(i => i.Status == IntakeStatus.Pending).ToList();

                    var selectedId = _selectedIntakeId; // new items clear the selection: select the same check-in again
                    // Replacing ItemsSource drops the grid selection, and the SelectionChanged
                    // handler then sets _selectedIntakeId to null, which is why the id was
                    // captured first. Setting SelectedItem back raises the handler again and
                    // restores the id. If that intake is no longer pending, FirstOrDefault yields
                    // null and the selection stays cleared.
                    IntakeDataGrid.ItemsSource = pendingIntakes;
                    IntakeDataGrid.SelectedItem = pendingIntakes.FirstOrDefault(i => i.IntakeId == selectedId);
                    // Total counts every intake of the day; the processed count includes only
                    // Processed, so any intake with another non-pending status appears in the
                    // total alone.
                    TotalTodayText.Text = allIntakes.Count.ToString();
                    PendingCountText.Text = pendingIntakes.Count.ToString();
                    ProcessedCountText.Text = allIntakes.Count(i => i.Status == IntakeStatus.Processed).ToString();

                    // The status line turns red while anything is waiting and green when the
                    // pending list is empty.
                    if (pendingIntakes.Any())
                    {
                        StatusText.Text = $"{pendingIntakes.Count} pending check-in(s)";
                        StatusText.Foreground = GetBrush("DangerRed", "#EF4444");
                    }
                    else
                    {
                        StatusText.Text = "All caught up! No pending check-ins.";
                        StatusText.Foreground = GetBrush("SuccessGreen", "#10B981");
                    }

                    UpdateActivityLog(allIntakes.Take(10).ToList());

                    // Reloads the preview when a selection survived the refresh, so newly uploaded
                    // photos appear; this can repeat a load that SelectionChanged has already
                    // started.
                    if (_selectedIntakeId.HasValue)
                    {
                        await LoadPhotoPreviewAsync(_selectedIntakeId.Value);
                    }

                    return;
                }

                // The sync runs before the query, so the read below sees whatever it writes. If
                // the sync throws, control goes to the catch, and the grid keeps its previous
                // contents.
                await TenantStorageSyncService.Instance.SyncWithCloudAsync();

                // A fresh context per refresh, disposed when the method exits.
                using var context = new WorkshopDbContext();
                // The half-open window [today 00:00, tomorrow 00:00) covers the whole local day
                // without double-counting midnight.
                var today = DateTime.Today;
                var tomorrow = today.AddDays(1);

                // Load all check-ins for today (not just pending)
                var allLocalIntakes = await context.VehicleIntakes
                    .Include(i => i.Customer)
                    .Include(i => i.Vehicle)
                    .Where(i => i.SubmittedAt >= today && i.SubmittedAt < tomorrow)
                    .OrderByDescending(i => i.SubmittedAt)
                    .ToListAsync();

                // Filter for pending only
                var pendingLocalIntakes = allLocalIntakes.Where(i => i.Status == IntakeStatus.Pending).ToList();

                // Update UI
                var selectedLocalId = _selectedIntakeId; // new items clear the selection: select the same check-in again
                IntakeDataGrid.ItemsSource = pendingLocalIntakes;
                // Same reselection as the cloud branch: the handler cleared _selectedIntakeId when
                // ItemsSource changed, so the captured id is used.
                IntakeDataGrid.SelectedItem = pendingLocalIntakes.FirstOrDefault(i => i.IntakeId == selectedLocalId);
                TotalTodayText.Text = allLocalIntakes.Count.ToString();
                PendingCountText.Text = pendingLocalIntakes.Count.ToString();
                ProcessedCountText.Text = allLocalIntakes.Count(i => i.Status == IntakeStatus.Processed).ToString();

                // Update status
                if (pendingLocalIntakes.Any())
                {
                    StatusText.Text = $"{pendingLocalIntakes.Count} pending check-in(s)";
                    StatusText.Foreground = GetBrush("DangerRed", "#EF4444");
                }
                else
                {
                    StatusText.Text = "All caught up! No pending check-ins.";
                    StatusText.Foreground = GetBrush("SuccessGreen", "#10B981");
                }

                // Update activity log
                UpdateActivityLog(allLocalIntakes.Take(10).ToList());

                // Keeps the photo preview current for an intake that is still selected after the
                // refresh.
                if (_selectedIntakeId.HasValue)
                {
                    await LoadPhotoPreviewAsync(_selectedIntakeId.Value);
                }
            }
            catch (Exception ex)
            {
                // Long exception messages are cut so the status line stays readable; a
                // 300-character message becomes its first 220 characters plus "...", 223 in all.
                var message = ex.Message;
                if (message.Length > 220)
                {
                    message = message.Substring(0, 220) + "...";
                }

                StatusText.Text = $"Unable to load intake feed. {message}";
                StatusText.Foreground = GetBrush("DangerRed", "#EF4444");
            }
        }

        /// <summary>
        /// Rebuilds the activity panel from scratch with one card per local intake, in the order
        /// given (newest first from LoadIntakes).
        /// </summary>
        private void UpdateActivityLog(List<VehicleIntake> recentIntakes)
        {
            ActivityLogPanel.Children.Clear();

            foreach (var intake in recentIntakes)
            {
                var border = new Border
                {
                    Background = GetBrush("CardBackground", "#111A2E"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 10)
                };

                var stackPanel = new StackPanel();

                var timeText = new TextBlock
                {
                    Text = intake.SubmittedAt.ToString("HH:mm"),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = GetBrush("PrimaryAccent", "#F59E0B")
                };

                var nameText = new TextBlock
                {
                    Text = intake.CustomerFullName,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = GetBrush("PrimaryText", "#F8FAFF"),
                    Margin = new Thickness(0, 4, 0, 2)
                };

                var vehicleText = new TextBlock
                {
                    Text = intake.VehicleDisplayName,
                    FontSize = 12,
                    Foreground = GetBrush("SecondaryText", "#CBD5E1")
                };

                var statusText = new TextBlock
                {
                    Text = intake.Status == IntakeStatus.Pending ? "Waiting" : "Processed",
                    FontSize = 11,
                    Foreground = intake.Status == IntakeStatus.Pending ? GetBrush("DangerRed", "#EF4444") : GetBrush("SuccessGreen", "#10B981"),
                    Margin = new Thickness(0, 4, 0, 0)
                };

                stackPanel.Children.Add(timeText);
                stackPanel.Children.Add(nameText);
                stackPanel.Children.Add(vehicleText);
                stackPanel.Children.Add(statusText);

                border.Child = stackPanel;
                ActivityLogPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Same card layout as the local overload, but built from the API summary type used in
        /// cloud mode.
        /// </summary>
        private void UpdateActivityLog(List<IntakeSummaryDto> recentIntakes)
        {
            ActivityLogPanel.Children.Clear();

            foreach (var intake in recentIntakes)
            {
                var border = new Border
                {
                    Background = GetBrush("CardBackground", "#111A2E"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12),
                    Margin = new Thickness(0, 0, 0, 10)
                };

                var stackPanel = new StackPanel();

                var timeText = new TextBlock
                {
                    Text = intake.SubmittedAt.ToString("HH:mm"),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = GetBrush("PrimaryAccent", "#F59E0B")
                };

                var nameText = new TextBlock
                {
                    Text = intake.CustomerFullName,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = GetBrush("PrimaryText", "#F8FAFF"),
                    Margin = new Thickness(0, 4, 0, 2)
                };

                var vehicleText = new TextBlock
                {
                    Text = intake.VehicleDisplayName,
                    FontSize = 12,
                    Foreground = GetBrush("SecondaryText", "#CBD5E1")
                };

                var statusText = new TextBlock
                {
                    Text = intake.Status == IntakeStatus.Pending ? "Waiting" : "Processed",
                    FontSize = 11,
                    Foreground = intake.Status == IntakeStatus.Pending ? GetBrush("DangerRed", "#EF4444") : GetBrush("SuccessGreen", "#10B981"),
                    Margin = new Thickness(0, 4, 0, 0)
                };

                stackPanel.Children.Add(timeText);
                stackPanel.Children.Add(nameText);
                stackPanel.Children.Add(vehicleText);
                stackPanel.Children.Add(statusText);

                border.Child = stackPanel;
                ActivityLogPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Returns the themed brush from application resources when one exists under the key, and
        /// otherwise a brush parsed from the fallback hex colour.
        /// </summary>
        private System.Windows.Media.SolidColorBrush GetBrush(string resourceKey, string fallbackHex)
        {
            // A null Application.Current, a missing key, or a resource that is not a
            // SolidColorBrush all fall through to the hex fallback.
            if (Application.Current?.Resources[resourceKey] is System.Windows.Media.SolidColorBrush brush)
            {
                return brush;
            }

            // BrushConverter turns a string such as "#EF4444" into a SolidColorBrush; the
            // Transparent branch covers a null conversion result.
            return (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFromString(fallbackHex)
                ?? System.Windows.Media.Brushes.Transparent);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadIntakes();
        }

        /// <summary>
        /// Builds a modal window in code that shows an enlarged QR code, the intake URL and a print
        /// button.
        /// </summary>
        private void ShowQRCode_Click(object sender, RoutedEventArgs e)
        {
            // Create a window to display large QR code for customers to scan
            var qrWindow = new Window
            {
                Title = "Customer Check-In QR Code",
                Width = 550,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
            };

            var stackPanel = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(40)
            };

            var titleText = new TextBlock
            {
                Text = "Scan to Check In",
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var qrImage = new Image
            {
                Source = QRCodeImage.Source,
                Width = 350,
                Height = 350,
                Margin = new Thickness(0, 0, 0, 20)
            };

            var urlText = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(_resolvedIntakeUrl) ? GetFallbackIntakeUrl() : _resolvedIntakeUrl,
                FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = GetBrush("SecondaryText", "#CBD5E1")
            };

            // Uses the theme's icon font when the application defines one, otherwise the named
            // system icon font.
            var iconFontFamily = Application.Current?.Resources["IconFontFamily"] as System.Windows.Media.FontFamily
                ?? new System.Windows.Media.FontFamily("Segoe Fluent Icons");

            var printContent = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            printContent.Children.Add(new TextBlock
            {
                Text = "\uE749", // Print Segoe Fluent icon
                FontFamily = iconFontFamily,
                FontSize = 18,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            printContent.Children.Add(new TextBlock
            {
                Text = "Print QR Code",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            var printButton = new Button
            {
                Content = printContent,
                Padding = new Thickness(40, 40, 40, 40),
                Margin = new Thickness(0, 20, 0, 0),
                Background = GetBrush("PrimaryAccent", "#F59E0B"),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Prints the stackPanel visual with its current on-screen layout, under the job name
            // "QR Code".
            printButton.Click += (s, args) =>
            {
                var printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    printDialog.PrintVisual(stackPanel, "QR Code");
                }
            };

            stackPanel.Children.Add(titleText);
            stackPanel.Children.Add(qrImage);
            stackPanel.Children.Add(urlText);
            stackPanel.Children.Add(printButton);

            qrWindow.Content = stackPanel;
            // Blocks until the QR window closes; with no Owner set, it centres on the screen
            // instead of on the dashboard.
            qrWindow.ShowDialog();
        }

        /// <summary>
        /// Shows an intake's contact, vehicle and complaint details in a message box, taken from
        /// the cached cloud list or from the database.
        /// </summary>
        private void ViewIntake_Click(object sender, RoutedEventArgs e)
        {
            // The row button must carry the intake id as a boxed int in its Tag; any other sender
            // or Tag does nothing.
            if (sender is Button button && button.Tag is int intakeId)
            {
                if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
                {
                    // Looks up the cached list from the last refresh instead of calling the API
                    // again.
                    var cloudIntake = _cachedCloudIntakes.FirstOrDefault(i => i.IntakeId == intakeId);
                    if (cloudIntake == null)
                    {
                        MessageBox.Show("Intake not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // N0 formats the mileage with group separators and no decimals (12345 becomes
                    // 12,345 under an English culture); g gives a short date and time.
                    var cloudDetails = $"Customer: {cloudIntake.CustomerFullName}\n" +
                                  $"Phone: {cloudIntake.PhoneNumber}\n" +
                                  $"Email: {cloudIntake.Email}\n\n" +
                                  $"Vehicle: {cloudIntake.VehicleDisplayName}\n" +
                                  $"VIN: {cloudIntake.Vin}\n" +
                                  $"Mileage: {cloudIntake.CurrentMileage:N0}\n\n" +
                                  $"Issue:\n{cloudIntake.ComplaintDescription}\n\n" +
                                  $"Service Requested:\n{cloudIntake.ServiceRequested}\n\n" +
                                  $"Priority: {cloudIntake.UrgencyLevel}\n" +
                                  $"Submitted: {cloudIntake.SubmittedAt:g}";

                    MessageBox.Show(cloudDetails, "Intake Details", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                using var context = new WorkshopDbContext();
                // A synchronous query on the UI thread; it loads Customer and Vehicle alongside
                // the intake.
                var intake = context.VehicleIntakes
                    .Include(i => i.Customer)
                    .Include(i => i.Vehicle)
                    .FirstOrDefault(i => i.IntakeId == intakeId);

                // When no intake matches the id, nothing is shown.
                if (intake != null)
                {
                    var details = $"Customer: {intake.CustomerFullName}\n" +
                                  $"Phone: {intake.PhoneNumber}\n" +
                                  $"Email: {intake.Email}\n\n" +
                                  $"Vehicle: {intake.VehicleDisplayName}\n" +
                                  $"VIN: {intake.VIN}\n" +
                                  $"Mileage: {intake.CurrentMileage:N0}\n\n" +
                                  $"Issue:\n{intake.ComplaintDescription}\n\n" +
                                  $"Service Requested:\n{intake.ServiceRequested}\n\n" +
                                  $"Priority: {intake.UrgencyLevel}\n" +
                                  $"Submitted: {intake.SubmittedAt:g}";

                    MessageBox.Show(details, "Intake Details", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private async void ViewIntakePhotos_Click(object sender, RoutedEventArgs e)
        {
            // The property pattern accepts only a Button whose Tag is an int, binding it to
            // intakeId.
            if (sender is not Button { Tag: int intakeId })
                return;

            try
            {
                if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
                {
                    await ShowCloudPhotoGalleryAsync(intakeId);
                    return;
                }

                // Database errors other than a missing photo table propagate out of
                // ShowLocalPhotoGallery and are reported by the catch below.
                ShowLocalPhotoGallery(intakeId);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading photos: {ex.Message}", "Photos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void IntakeDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The grid holds API summaries in cloud mode and database entities in local mode, so
            // both shapes are matched to get the id.
            var selectedId = IntakeDataGrid.SelectedItem switch
            {
                IntakeSummaryDto dto => dto.IntakeId,
                VehicleIntake localIntake => localIntake.IntakeId,
                _ => (int?)null
            };
            // Covers a cleared selection, including the one caused when LoadIntakes replaces
            // ItemsSource.
            if (selectedId == null)
            {
                _selectedIntakeId = null;
                UpdatePhotoPreview(null, "Select a check-in to preview photos.");
                return;
            }

            _selectedIntakeId = selectedId;
            await LoadPhotoPreviewAsync(selectedId.Value);
        }

        /// <summary>
        /// Shows the first available photo of an intake in the side preview. Every failure is
        /// turned into a placeholder message, so the method does not throw.
        /// </summary>
        private async System.Threading.Tasks.Task LoadPhotoPreviewAsync(int intakeId)
        {
            try
            {
                if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
                {
                    // Served from _photoCache when an earlier call found photos.
                    var cloudPhotos = await GetCloudPhotosAsync(intakeId);
                    // Only the first listed photo is previewed; the gallery shows all of them.
                    var firstPhoto = cloudPhotos.FirstOrDefault();
                    if (firstPhoto != null)
                    {
                        try
                        {
                            var imageBytes = await _tenantApiClient.GetIntakePhotoBytesAsync(intakeId, firstPhoto.PhotoId);
                            UpdatePhotoPreviewFromBytes(imageBytes);
                        }
                        catch
                        {
                            // A failed download of the photo bytes degrades to a message and
                            // leaves the rest of the dashboard unaffected.
                            UpdatePhotoPreview(null, "Unable to load photo preview.");
                        }
                    }
                    else
                    {
                        UpdatePhotoPreview(null, "No photos uploaded for this intake yet.");
                    }

                    return;
                }

                using var context = new WorkshopDbContext();

                List<VehicleIntakePhoto> photos;
                try
                {
                    // Synchronous query; a local database without the photo table raises a
                    // SqliteException here.
                    photos = context.VehicleIntakePhotos
                        .Where(p => p.IntakeId == intakeId)
                        .ToList();
                }
                catch (SqliteException)
                {
                    // Older local databases may not yet have VehicleIntakePhotos.
                    UpdatePhotoPreview(null, "Photo preview unavailable for this database.");
                    // This catch takes any SqliteException, not only the missing-table case that
                    // the gallery and download paths filter for.
                    return;
                }

                if (photos.Count == 0)
                {
                    UpdatePhotoPreview(null, "No photos uploaded for this intake yet.");
                    return;
                }

                // Photo files live in the app's IntakePhotos folder under the roaming
                // application-data folder, and records store only the file name.
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var photosFolder = Path.Combine(localAppData, "NorveVo", "IntakePhotos");

                // Takes the first record whose file actually exists. With records A (file missing)
                // and B (file present), B is shown.
                var firstExisting = photos
                    .Select(p => Path.Combine(photosFolder, p.FileName))
                    .FirstOrDefault(System.IO.File.Exists);

                if (!string.IsNullOrWhiteSpace(firstExisting))
                {
                    UpdatePhotoPreview(firstExisting);
                    return;
                }

                // Photo records exist but none of their files were found on disk.
                UpdatePhotoPreview(null, "Photos exist but could not be loaded.");
            }
            catch
            {
                UpdatePhotoPreview(null, "Unable to load photo preview.");
            }
        }

        /// <summary>
        /// Switches the preview area between an image decoded from an absolute file path or URL and
        /// a placeholder message.
        /// </summary>
        private void UpdatePhotoPreview(string? sourcePathOrUrl, string? emptyMessage = null)
        {
            // Guards against being called while the named preview elements are not available.
            if (PhotoPreviewImage == null || PhotoPreviewPlaceholder == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(sourcePathOrUrl))
            {
                PhotoPreviewImage.Source = null;
                PhotoPreviewImage.Visibility = Visibility.Collapsed;
                // A blank message falls back to a generic placeholder text.
                PhotoPreviewPlaceholder.Text = string.IsNullOrWhiteSpace(emptyMessage)
                    ? "No photo preview available."
                    : emptyMessage;
                PhotoPreviewPlaceholder.Visibility = Visibility.Visible;
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // The path must be absolute; a plain Windows path such as one under the
            // application-data folder is accepted as a file URI, while a relative path throws back
            // to the caller.
            bitmap.UriSource = new Uri(sourcePathOrUrl, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes to 600 pixels wide with the height scaled proportionally, so a 4000×3000
            // photo is held in memory as 600×450.
            bitmap.DecodePixelWidth = 600;
            bitmap.EndInit();
            bitmap.Freeze();

            PhotoPreviewImage.Source = bitmap;
            PhotoPreviewImage.Visibility = Visibility.Visible;
            PhotoPreviewPlaceholder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The byte-array counterpart of UpdatePhotoPreview, used for photos fetched from the API;
        /// null or empty bytes show the placeholder.
        /// </summary>
        private void UpdatePhotoPreviewFromBytes(byte[]? imageBytes, string? emptyMessage = null)
        {
            if (PhotoPreviewImage == null || PhotoPreviewPlaceholder == null)
            {
                return;
            }

            if (imageBytes == null || imageBytes.Length == 0)
            {
                PhotoPreviewImage.Source = null;
                PhotoPreviewImage.Visibility = Visibility.Collapsed;
                PhotoPreviewPlaceholder.Text = string.IsNullOrWhiteSpace(emptyMessage)
                    ? "No photo preview available."
                    : emptyMessage;
                PhotoPreviewPlaceholder.Visibility = Visibility.Visible;
                return;
            }

            // Decoded at the same 600-pixel width as file-based previews.
            var bitmap = CreateBitmapFromBytes(imageBytes, 600);
            PhotoPreviewImage.Source = bitmap;
            PhotoPreviewImage.Visibility = Visibility.Visible;
            PhotoPreviewPlaceholder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns an intake's photo list, calling the API only when the cache has no non-empty
        /// entry for it.
        /// </summary>
        private async System.Threading.Tasks.Task<List<IntakePhotoDto>> GetCloudPhotosAsync(int intakeId)
        {
            // An empty list is not treated as a cache hit, so an intake with no photos is asked
            // for again on the next call and picks up later uploads.
            if (_photoCache.TryGetValue(intakeId, out var cachedPhotos) && cachedPhotos.Count > 0)
            {
                return cachedPhotos;
            }

            var photos = (await _tenantApiClient.GetIntakePhotosAsync(intakeId)).ToList();
            // Stores the result, empty or not, replacing any earlier entry for the intake.
            _photoCache[intakeId] = photos;
            return photos;
        }

        /// <summary>
        /// Downloads every photo of a cloud intake and opens them in a gallery, skipping the ones
        /// that fail.
        /// </summary>
        private async System.Threading.Tasks.Task ShowCloudPhotoGalleryAsync(int intakeId)
        {
            var photos = await GetCloudPhotosAsync(intakeId);
            if (photos.Count == 0)
            {
                MessageBox.Show("No photos have been uploaded for this intake.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Photos are fetched one after another, so the gallery opens only after the last
            // download finishes.
            var images = new List<BitmapImage>();
            foreach (var photo in photos)
            {
                try
                {
                    var imageBytes = await _tenantApiClient.GetIntakePhotoBytesAsync(intakeId, photo.PhotoId);
                    // Empty payloads are skipped instead of being decoded into a broken image.
                    if (imageBytes.Length == 0) continue;
                    // Decoded at 320 pixels wide, the tile width used by the gallery.
                    images.Add(CreateBitmapFromBytes(imageBytes, 320));
                }
                catch
                {
                }
            }

            // Every download failed or returned nothing, so there is nothing to display.
            if (images.Count == 0)
            {
                MessageBox.Show("Photos exist but could not be loaded from the server.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ShowPhotoGalleryWindow($"Intake #{intakeId} - Vehicle Photos", images);
        }

        /// <summary>
        /// Opens a modal gallery of local photo files, decoding each path into a 320-pixel-wide
        /// thumbnail laid out in a scrolling wrap panel.
        /// </summary>
        private void ShowPhotoGalleryWindow(string title, List<string> photoSources)
        {
            var galleryWindow = new Window
            {
                Title = title,
                Width = 900,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = GetBrush("AppBackground", "#0B1220")
            };

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var wrapPanel = new WrapPanel
            {
                Margin = new Thickness(16),
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            foreach (var sourcePath in photoSources)
            {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not kept open
                    // while the gallery is showing.
                    bitmap.UriSource = new Uri(sourcePath, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.DecodePixelWidth = 320;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    var image = new Image
                    {
                        Source = bitmap,
                        Width = 320,
                        Height = 200,
                        Margin = new Thickness(8),
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                        SnapsToDevicePixels = true
                    };

                    var border = new Border
                    {
                        BorderBrush = GetBrush("BorderColor", "#1F2B44"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Child = image
                    };

                    wrapPanel.Children.Add(border);
                }

            scrollViewer.Content = wrapPanel;
            galleryWindow.Content = scrollViewer;
            // Modal and owned by the dashboard, so it centres over it and blocks it until closed.
            galleryWindow.ShowDialog();
        }

        /// <summary>
        /// Same gallery layout as the path-based overload, but for bitmaps that are already
        /// decoded, as produced from API bytes.
        /// </summary>
        private void ShowPhotoGalleryWindow(string title, List<BitmapImage> photoSources)
        {
            var galleryWindow = new Window
            {
                Title = title,
                Width = 900,
                Height = 640,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = GetBrush("AppBackground", "#0B1220")
            };

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var wrapPanel = new WrapPanel
            {
                Margin = new Thickness(16),
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            foreach (var bitmap in photoSources)
            {
                var image = new Image
                {
                    Source = bitmap,
                    Width = 320,
                    Height = 200,
                    Margin = new Thickness(8),
                    Stretch = System.Windows.Media.Stretch.UniformToFill,
                    SnapsToDevicePixels = true
                };

                var border = new Border
                {
                    BorderBrush = GetBrush("BorderColor", "#1F2B44"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Child = image
                };

                wrapPanel.Children.Add(border);
            }

            scrollViewer.Content = wrapPanel;
            galleryWindow.Content = scrollViewer;
            galleryWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the gallery for the intake remembered from the grid selection, using the source
        /// that matches the current storage mode.
        /// </summary>
        private async void OpenSelectedPhotoGallery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The id comes from the last selection, which may still refer to an intake that a
                // later refresh removed from the grid.
                if (_selectedIntakeId.HasValue)
                {
                    if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
                    {
                        await ShowCloudPhotoGalleryAsync(_selectedIntakeId.Value);
                    }
                    else
                    {
                        ShowLocalPhotoGallery(_selectedIntakeId.Value);
                    }

                    return;
                }

                MessageBox.Show("Select a check-in first to open photos.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to open photo gallery: {ex.Message}", "Photos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves all photos of the selected intake to a folder the user chooses; errors from the
        /// download are shown in a message box.
        /// </summary>
        private async void DownloadSelectedPhotos_Click(object sender, RoutedEventArgs e)
        {
            if (!_selectedIntakeId.HasValue)
            {
                MessageBox.Show("Select a check-in first to download photos.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                await DownloadPhotosAsync(_selectedIntakeId.Value);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to download photos: {ex.Message}", "Photos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the photo records for an intake from the local database and shows the files that
        /// still exist on disk.
        /// </summary>
        private void ShowLocalPhotoGallery(int intakeId)
        {
            using var context = new WorkshopDbContext();

            List<VehicleIntakePhoto>? photos;
            try
            {
                // The exception filter below catches only the missing-table error; any other
                // database error propagates to the calling click handler.
                photos = context.VehicleIntakePhotos
                    .Where(p => p.IntakeId == intakeId)
                    .ToList();
            }
            catch (SqliteException ex) when (ex.Message.Contains("no such table: VehicleIntakePhotos", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "This database version does not support intake photos.\n\nNew installations will create the VehicleIntakePhotos table automatically.",
                    "Photos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (photos == null || photos.Count == 0)
            {
                MessageBox.Show("No photos have been uploaded for this intake.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var photosFolder = Path.Combine(localAppData, "NorveVo", "IntakePhotos");

            // Records whose files are missing are dropped silently; only the case where none
            // remain is reported.
            var availablePhotoPaths = photos
                .Select(p => Path.Combine(photosFolder, p.FileName))
                .Where(System.IO.File.Exists)
                .ToList();

            if (availablePhotoPaths.Count == 0)
            {
                MessageBox.Show("Photo records exist but files are missing on disk.", "Photos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ShowPhotoGalleryWindow($"Intake #{intakeId} - Vehicle Photos", availablePhotoPaths);
        }

        /// <summary>
        /// Copies or downloads every photo of an intake into a user-chosen folder and reports how
        /// many were written.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadPhotosAsync(int intakeId)
        {
            // A Windows Forms folder picker, disposed by the using declaration when the method
            // exits.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose a folder to save intake photos"
            };

            // Cancelling the dialog, or a blank selection, ends the method without writing
            // anything.
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return;
            }

            var targetFolder = dialog.SelectedPath;

            if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
            {
                var photos = await GetCloudPhotosAsync(intakeId);
                if (photos.Count == 0)
                {
                    MessageBox.Show("No photos available to download.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var downloaded = 0;
                foreach (var photo in photos)
                {
                    // Keeps the stored file's extension and falls back to one derived from the
                    // content type when the name has none.
                    var sourceExtension = GetFileExtension(photo.FileName, photo.ContentType);
                    // Output names are built from the ids alone, so intake 42, photo 7, named
                    // front.jpeg becomes intake-42-photo-7.jpeg.
                    var targetFileName = $"intake-{intakeId}-photo-{photo.PhotoId}{sourceExtension}";
                    var destinationPath = Path.Combine(targetFolder, targetFileName);

                    try
                    {
                        var imageBytes = await _tenantApiClient.GetIntakePhotoBytesAsync(intakeId, photo.PhotoId);
                        // WriteAllBytesAsync replaces any existing file of the same name, so
                        // downloading twice overwrites the earlier copies.
                        await System.IO.File.WriteAllBytesAsync(destinationPath, imageBytes);
                        // Only successful writes are counted; a failed fetch or write skips that
                        // photo, giving for example "Downloaded 2 of 3".
                        downloaded++;
                    }
                    catch
                    {
                    }
                }

                MessageBox.Show($"Downloaded {downloaded} of {photos.Count} photo(s).", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            using var context = new WorkshopDbContext();

            List<VehicleIntakePhoto>? localPhotos;
            try
            {
                // The same missing-table handling as the gallery path, through an exception
                // filter.
                localPhotos = context.VehicleIntakePhotos
                    .Where(p => p.IntakeId == intakeId)
                    .ToList();
            }
            catch (SqliteException ex) when (ex.Message.Contains("no such table: VehicleIntakePhotos", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "This database version does not support intake photos.",
                    "Photos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (localPhotos == null || localPhotos.Count == 0)
            {
                MessageBox.Show("No photos available to download.", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var photosFolder = Path.Combine(localAppData, "NorveVo", "IntakePhotos");

            var downloadedCount = 0;
            foreach (var photo in localPhotos)
            {
                // A record whose source file is missing is skipped and not counted.
                var sourcePath = Path.Combine(photosFolder, photo.FileName);
                if (!System.IO.File.Exists(sourcePath))
                {
                    continue;
                }

                var sourceExtension = Path.GetExtension(photo.FileName);
                var targetFileName = $"intake-{intakeId}-photo-{photo.PhotoId}{sourceExtension}";
                var destinationPath = Path.Combine(targetFolder, targetFileName);
                // Existing copies are overwritten. A copy error here is not caught, so it stops
                // the loop and reaches the caller's error message, with earlier copies already
                // written.
                System.IO.File.Copy(sourcePath, destinationPath, overwrite: true);
                downloadedCount++;
            }

            MessageBox.Show($"Downloaded {downloadedCount} photo(s).", "Photos", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns the file name's own extension, including its dot, when it has one; otherwise
        /// maps the content type and defaults to ".jpg".
        /// </summary>
        private static string GetFileExtension(string fileName, string? contentType)
        {
            var extension = Path.GetExtension(fileName);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                return extension;
            }

            // Matching ignores case, so a name without an extension and a content type of
            // "IMAGE/PNG" give ".png", while a null or unknown type gives ".jpg".
            return contentType?.ToLowerInvariant() switch
            {
                "image/png" => ".png",
                "image/webp" => ".webp",
                "image/gif" => ".gif",
                _ => ".jpg"
            };
        }

        /// <summary>
        /// Decodes image bytes into a frozen bitmap scaled to the given width, with the height kept
        /// proportional.
        /// </summary>
        private static BitmapImage CreateBitmapFromBytes(byte[] bytes, int decodePixelWidth)
        {
            using var stream = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the using-disposed MemoryStream is no
            // longer needed once the method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodePixelWidth;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Frozen so the bitmap can be shared and its stream released.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Turns a pending intake into a work order. In cloud mode one API call does this after
        /// confirmation; in local mode the work order dialog opens, and the intake is marked
        /// processed only if that dialog succeeds.
        /// </summary>
        private async void ProcessIntake_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int intakeId)
            {
                try
                {
                    if (TenantStorageSyncService.Instance.IsCloudStorageEnabled)
                    {
                        // Uses the intake list cached by the last refresh.
                        var selectedCloudIntake = _cachedCloudIntakes.FirstOrDefault(i => i.IntakeId == intakeId);
                        if (selectedCloudIntake == null)
                        {
                            MessageBox.Show("Intake not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Processing through the API requires both references; without them the
                        // user is sent to the portal instead.
                        if (selectedCloudIntake.CustomerId == null || selectedCloudIntake.VehicleId == null)
                        {
                            MessageBox.Show(
                                "This intake is missing customer or vehicle references. Please open it in the portal to process.",
                                "Missing Data",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        var processResult = MessageBox.Show(
                            $"Process check-in for {selectedCloudIntake.CustomerFullName}?\n\nThis will create a work order and mark the intake as processed.",
                            "Confirm Process",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (processResult != MessageBoxResult.Yes)
                            return;

                        // Passes null as the second argument, the fixed status "Booked", and the
                        // intake's own service and complaint text; the result is a nullable work
                        // order id.
                        var workOrderId = await _tenantApiClient.ProcessIntakeAsync(
                            intakeId,
                            null,
                            "Booked",
                            selectedCloudIntake.ServiceRequested,
                            selectedCloudIntake.ComplaintDescription);

                        // The work order number is shown only when the API returned one.
                        MessageBox.Show(
                            workOrderId.HasValue
                                ? $"Intake processed. Work order #{workOrderId.Value} is ready for execution."
                                : "Intake processed successfully!",
                            "Success",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        // Reloads so the processed intake leaves the pending grid and the counters
                        // update.
                        await LoadIntakes();
                        return;
                    }

                    // The context stays open across the modal dialog below, so the tracked intake
                    // can be updated and saved afterwards.
                    using var context = new WorkshopDbContext();
                    var intake = await context.VehicleIntakes
                        .Include(i => i.Customer)
                        .Include(i => i.Vehicle)
                        .FirstOrDefaultAsync(i => i.IntakeId == intakeId);

                    if (intake == null)
                    {
                        MessageBox.Show("Intake not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    var result = MessageBox.Show(
                        $"Process check-in for {intake.CustomerFullName}?\n\nThis will create a work order and mark the intake as processed.",
                        "Confirm Process",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // Open work order dialog
                        var workOrderWindow = new WorkOrderDetailWindow();
                        // Only a true dialog result marks the intake processed; cancelling leaves
                        // it Pending.
                        if (workOrderWindow.ShowDialog() == true)
                        {
                            // Work order created, mark intake as processed
                            intake.Status = IntakeStatus.Processed;
                            // Stored in local time, matching the local-date window used by
                            // LoadIntakes.
                            intake.ProcessedAt = DateTime.Now;
                            await context.SaveChangesAsync();

                            MessageBox.Show("Intake processed successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            await LoadIntakes();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error processing intake: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BackToDashboard_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Picks the customer intake URL in this order: the forced-fallback setting, the tenant's
        /// canonical host, the tenant slug from company settings, the slug from the tenant config
        /// file, and finally the fallback URL.
        /// </summary>
        private string ResolveIntakeUrl()
        {
            try
            {
                var forceFallback = false;
                var forceFallbackSetting = System.Configuration.ConfigurationManager.AppSettings["ForceIntakeFallback"];
                // bool.TryParse ignores case, so "True" or "true" forces the fallback, while
                // values such as "yes" or "1" fail to parse and leave it off.
                if (!string.IsNullOrWhiteSpace(forceFallbackSetting) && bool.TryParse(forceFallbackSetting, out var parsedFallback))
                {
                    forceFallback = parsedFallback;
                }

                if (!forceFallback)
                {
                    using var context = new WorkshopDbContext();
                    // Only the first CompanySettings row is read, without change tracking, because
                    // it is never saved.
                    var settings = context.CompanySettings.AsNoTracking().FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(settings?.TenantCanonicalHost))
                    {
                        // A canonical host wins over any slug and is used as stored.
                        return $"https://{settings.TenantCanonicalHost}/intake";
                    }

                    if (!string.IsNullOrWhiteSpace(settings?.TenantSlug))
                    {
                        // The slug is trimmed and lower-cased into a subdomain, so " Acme "
                        // becomes "acme".
                        var slug = settings.TenantSlug.Trim().ToLowerInvariant();
                        return $"https://{slug}.app.tenant-portal.example/intake";
                    }

                    // Reached when company settings have neither a host nor a slug.
                    var localTenantSlug = LoadStoredTenantSlug();
                    if (!string.IsNullOrWhiteSpace(localTenantSlug))
                    {
                        return $"https://{localTenantSlug}.app.tenant-portal.example/intake";
                    }
                }
            }
            catch
            {
            }

            // Also reached when any step above throws, for example when the database cannot be
            // opened.
            return GetFallbackIntakeUrl();
        }

        /// <summary>
        /// Uses the IntakeFallbackUrl app setting when it is non-blank, and the built-in default
        /// otherwise, so the result is never blank.
        /// </summary>
        private static string GetFallbackIntakeUrl()
        {
            var configured = System.Configuration.ConfigurationManager.AppSettings["IntakeFallbackUrl"];
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }

            return "https://tenant-portal.example/intake";
        }

        /// <summary>
        /// Reads the tenant slug from the tenant config file in the app's folder under the
        /// application-data folder, lower-cased and trimmed; any failure or a blank slug gives
        /// null.
        /// </summary>
        private static string? LoadStoredTenantSlug()
        {
            try
            {
                var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var tenantConfigPath = Path.Combine(appDataRoot, "NorveVo", "tenant-config.json");
                // A missing or unreadable file either yields a config with no slug or throws into
                // the catch below, and both cases end in null.
                var tenantConfig = TenantStorageConfigStore.Load(tenantConfigPath);

                if (!string.IsNullOrWhiteSpace(tenantConfig?.Slug))
                {
                    return tenantConfig.Slug.Trim().ToLowerInvariant();
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
