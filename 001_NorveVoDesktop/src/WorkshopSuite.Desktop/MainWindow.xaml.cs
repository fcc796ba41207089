/*
 * Main dashboard window of the workshop desktop app. It fills summary counters, a job board,
 * pending-notification previews and inventory alerts. The data comes from a local
 * WorkshopDbContext database, or from TenantApiClient when CloudModeHelper reports cloud mode. The
 * constructor loads branding, theme, role-based button visibility and dashboard data, then starts
 * a five-minute refresh; the Loaded handler sizes the layout, connects realtime events, starts
 * tenant-status polling and schedules update checks. Realtime payloads are marshalled to the UI
 * thread, become feed entries and alerts, and usually trigger a full dashboard reload. State is
 * shared through the ObservableCollections bound via DataContext = this and through fields such as
 * the job-board status filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media;
using System.Configuration;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.ViewModels;
using WorkshopSuite.Models;
using WorkshopSuite.Services;
using WorkshopSuite.Views;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopSuite.Core.Services;

namespace WorkshopSuite
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the current theme choice. LoadTheme sets it from saved user settings and the
        /// toggle handlers set it on each click; ApplyTheme and SaveThemePreference only read it.
        /// </summary>
        private bool _isDarkTheme = false;
        /// <summary>
        /// The placeholder is stored as the search box's real Text, not as a hint. Any search code
        /// must treat Text equal to this string, compared case-insensitively, as "no search term".
        /// The focus handlers swap it in and out.
        /// </summary>
        private const string GlobalSearchPlaceholder = "Search work orders, customers...";
        /// <summary>
        /// Periodic refresh timer for the dashboard counters and lists. StartDashboardTimer creates
        /// it and OnClosed stops it.
        /// </summary>
        private DispatcherTimer? _dashboardTimer;

        /// <summary>
        /// Registered as a dependency property so XAML can bind the sidebar layout to it. The
        /// metadata default is true, and the constructor also sets it to true, so the sidebar
        /// starts collapsed.
        /// </summary>
        public static readonly DependencyProperty IsSidebarCollapsedProperty =
            DependencyProperty.Register(nameof(IsSidebarCollapsed), typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

        /// <summary>
        /// CLR wrapper over the dependency property. ToggleSidebar_Click flips it, and bindings see
        /// each change through the property system.
        /// </summary>
        public bool IsSidebarCollapsed
        {
            get => (bool)GetValue(IsSidebarCollapsedProperty);
            set => SetValue(IsSidebarCollapsedProperty, value);
        }
        /// <summary>
        /// Poll timer for tenant status, created only in cloud mode by
        /// InitializeTenantStatusMonitor.
        /// </summary>
        private DispatcherTimer? _tenantStatusTimer;
        /// <summary>
        /// Stays null outside cloud mode, and CheckTenantStatusAsync returns at once while it is
        /// null.
        /// </summary>
        private TenantStatusMonitor? _tenantStatusMonitor;
        /// <summary>
        /// True while the main window is disabled because the tenant was reported inactive. Only an
        /// active status result clears it.
        /// </summary>
        private bool _isTenantSuspended;
        /// <summary>
        /// The single suspension notice window. Its Closed handler resets this field to null, but
        /// that does not clear _isTenantSuspended.
        /// </summary>
        private TenantSuspendedWindow? _suspendedWindow;
        /// <summary>
        /// Last tenant state seen. A suspension is raised only on a change from active (true) to
        /// inactive, so repeated inactive results do not open a second notice.
        /// </summary>
        private bool _lastTenantIsActive = true;
        /// <summary>
        /// Created with the window and disposed in OnClosed. Branding, dashboard, search, warmup
        /// and status updates all share it in cloud mode.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();
        private readonly DesktopUpdateService _desktopUpdateService = new();
        /// <summary>
        /// Assigned in InitializeRealtimeAsync as soon as a hub URL resolves, even if StartAsync
        /// later throws. OnClosed disposes whatever is held here.
        /// </summary>
        private SignalRService? _signalRService;
        private DispatcherTimer? _updateCheckTimer;
        /// <summary>
        /// Version of the last update the user was asked about. It suppresses repeat prompts for
        /// the same optional version during this session; mandatory updates ignore it.
        /// </summary>
        private string? _lastPromptedUpdateVersion;
        /// <summary>
        /// Keeps one Notification Center window at a time. Its Closed handler resets the field so
        /// the next click creates a new window.
        /// </summary>
        private NotificationCenter? _notificationCenterWindow;
        /// <summary>
        /// Status filter for the job board; null means no status filter. ApplyGlobalSearchAsync and
        /// LoadActiveJobs both read it, but the cloud summary path in ApplyDashboardSummary does
        /// not.
        /// </summary>
        private WorkOrderStatus? _jobBoardStatusFilter;

        /// <summary>
        /// Activity feed, newest entry at index 0. AddDashboardEvent inserts here and passes 12 to
        /// TrimToLimit.
        /// </summary>
        public ObservableCollection<DashboardEventViewModel> EventFeedItems { get; } = new();
        /// <summary>
        /// Realtime alerts that have not been acknowledged. AddRealtimeAlert fills it with
        /// TrimToLimit(8), and AcknowledgeRealtimeAlerts_Click empties it; its count drives the
        /// alert badge.
        /// </summary>
        public ObservableCollection<DashboardEventViewModel> UnreadAlerts { get; } = new();
        /// <summary>
        /// Pending customer-notification previews. Each dashboard reload replaces it wholesale;
        /// realtime pushes insert at the top or update an entry with the same NotificationId.
        /// </summary>
        public ObservableCollection<NotificationPreviewViewModel> NotificationFeed { get; } = new();
        /// <summary>
        /// Job-board rows. The local reload and both search paths take at most 8 newest orders; the
        /// cloud summary adds every row the server returns.
        /// </summary>
        public ObservableCollection<WorkOrderSummaryViewModel> ActiveWorkOrders { get; } = new();
        /// <summary>
        /// Inventory alert cards. After any successful reload it holds at least one entry, because
        /// an empty result is replaced by a single "Inventory healthy" card.
        /// </summary>
        public ObservableCollection<InventoryAlertViewModel> InventoryAlerts { get; } = new();

        /// <summary>
        /// The order of calls matters. InitializeComponent must run first so named controls exist,
        /// and InitializeDatabase runs synchronously and can show modal first-run dialogs before
        /// the window is shown. The async loaders are started without awaiting and resume on the UI
        /// thread. Network-heavy work such as realtime, tenant polling and update checks waits for
        /// the Loaded event.
        /// </summary>
        public MainWindow()
        {
            // Creates the named XAML elements; every later step reads or writes them.
            InitializeComponent();
            IsSidebarCollapsed = true;
            // Gives all three filter buttons the unselected style, matching the initial null
            // _jobBoardStatusFilter.
            InitializeJobBoardFilters();
            // The XAML binds to the public collections on this instance, so the window is its own
            // binding source.
            DataContext = this; // Keep DataContext for binding context
            // The placeholder is set before Loaded, so GlobalSearchBox_TextChanged sees IsLoaded
            // false and does not search for it.
            if (GlobalSearchBox != null)
            {
                GlobalSearchBox.Text = GlobalSearchPlaceholder;
            }
            // Returns at once in cloud mode; in local mode it may block here on the seeding notice
            // and the first-run settings dialog.
            InitializeDatabase();
            // Fire-and-forget; every branding failure is swallowed inside, so the constructor
            // cannot fail here.
            _ = LoadCompanyBrandingAsync();
            // Must follow InitializeComponent because LoadTheme sets ThemeToggle.IsChecked.
            LoadTheme();
            // Reads the role once. A role change later in the session is not reflected here, which
            // is why the click handlers check the role again.
            ConfigureRoleAccess();
            // First data load. OnActivated starts another load when the window is activated, so
            // two loads may overlap at startup.
            _ = LoadDashboardDataAsync();
            // Only does work in cloud mode; its results are discarded.
            _ = WarmupCloudCacheAsync();
            StartDashboardTimer();
            // Layout sizing, realtime connection, tenant polling and update checks need a shown
            // window, so they are deferred to this handler.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Flipping the dependency property is enough; XAML bindings react to the change.
        /// </summary>
        private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
        {
            IsSidebarCollapsed = !IsSidebarCollapsed;
        }

        /// <summary>
        /// OnClosed is synchronous, so the SignalRService disposal is started and not awaited.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _updateCheckTimer?.Stop();
            _dashboardTimer?.Stop();
            _tenantApiClient.Dispose();
            _desktopUpdateService.Dispose();
            _ = _signalRService?.DisposeAsync();
            base.OnClosed(e);
        }

        /// <summary>
        /// Resolves a company name and optional logo from the API in cloud mode or the first
        /// CompanySettings row locally. It then applies them to the title, header, sidebar and logo
        /// brush. The initials badge is used when no valid logo is available. Any exception,
        /// including a failed API call, leaves the existing branding in place, so the dashboard
        /// still opens.
        /// </summary>
        private async Task LoadCompanyBrandingAsync()
        {
            try
            {
                CompanySettingsDto? settings = null;

                // Cloud mode receives a DTO directly; the local branch below builds the same DTO
                // shape, so the code after the branches handles both sources alike.
                if (IsCloudApiMode())
                {
                    settings = await _tenantApiClient.GetCompanySettingsAsync();
                }
                else
                {
                    // Uses a read-only, untracked query and disposes the context at the end of the
                    // else block; only the first settings row is used.
                    using var context = new WorkshopDbContext();
                    var entity = context.CompanySettings.AsNoTracking().FirstOrDefault();
                    if (entity != null)
                    {
                        settings = new CompanySettingsDto
                        {
                            CompanyName = entity.CompanyName ?? string.Empty,
                            LogoBase64 = entity.LogoBase64
                        };
                    }
                }

                var companyName = settings?.CompanyName;
                // A blank name and the seeded "Your Company Name" value are both treated as unset.
                // Either way, the fixed product title is shown instead.
                if (string.IsNullOrWhiteSpace(companyName) || companyName == "Your Company Name")
                {
                    companyName = "NorveVo Workshop Suite";
                }

                // The window title is always prefixed, for example a name "Harbor Motors" gives
                // "NorveVo - Harbor Motors".
                Title = $"NorveVo - {companyName}";

                if (AppTitleText != null)
                {
                    AppTitleText.Text = companyName;
                }

                if (SidebarCompanyNameText != null)
                {
                    SidebarCompanyNameText.Text = companyName;
                }

                // The null-conditional test also covers a null settings object, so the logo branch
                // runs only when a non-blank LogoBase64 exists.
                if (!string.IsNullOrWhiteSpace(settings?.LogoBase64))
                {
                    try
                    {
                        // Throws FormatException on invalid Base64. The inner catch handles it, so
                        // the initials stay visible instead of the logo.
                        var logoBytes = Convert.FromBase64String(settings.LogoBase64);
                        using var ms = new MemoryStream(logoBytes);
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad makes the bitmap read the whole stream during EndInit, so the
                        // MemoryStream can be disposed at the end of this block.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        // Freezing makes the bitmap immutable and shareable across threads before
                        // it is assigned to the brush.
                        bitmap.Freeze();

                        // If the window resources lack this key, or it is not an ImageBrush, the
                        // brush is not updated, yet the ellipse is still made visible below.
                        if (Resources["CompanyLogoBrush"] is ImageBrush logoBrush)
                        {
                            logoBrush.ImageSource = bitmap;
                        }

                        if (CompanyLogoEllipse != null)
                        {
                            CompanyLogoEllipse.Visibility = Visibility.Visible;
                        }

                        if (CompanyInitialsText != null)
                        {
                            CompanyInitialsText.Visibility = Visibility.Collapsed;
                        }

                        if (CompanyInitialsEllipse != null)
                        {
                            CompanyInitialsEllipse.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch
                    {
                        // Ignore invalid logo data and fall back to initials.
                    }
                }

                // Initials are computed only when the logo branch did not hide them, that is, when
                // there was no logo or it failed to decode.
                if (CompanyInitialsText != null && CompanyInitialsText.Visibility == Visibility.Visible)
                {
                    CompanyInitialsText.Text = GetInitials(companyName);
                }
            }
            catch
            {
                // Intentionally ignore branding failures so the dashboard still loads.
            }
        }

        /// <summary>
        /// Builds up to three uppercase initials from the first letters of words that start with a
        /// letter or digit. For example "blue river auto care" yields words "blue", "river", "auto"
        /// and returns "BRA"; "&amp; Sons Garage" skips "&amp;" and gives "SG". Blank input, or
        /// input with no qualifying word, returns "WL".
        /// </summary>
        private static string GetInitials(string companyName)
        {
            if (string.IsNullOrWhiteSpace(companyName))
            {
                return "WL";
            }

            // Splits on spaces and tabs only, so hyphenated or dotted parts stay in one word and
            // contribute a single initial.
            var words = companyName
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => char.IsLetterOrDigit(p[0]))
                .Take(3)
                .ToArray();

            if (words.Length == 0)
            {
                return "WL";
            }

            var initials = string.Concat(words.Select(p => char.ToUpperInvariant(p[0])));
            return initials.Length <= 3 ? initials : initials.Substring(0, 3);
        }

        /// <summary>
        /// Runs once when the window has loaded. ActualWidth is only meaningful here, so the first
        /// responsive layout pass happens now. Tenant monitoring and update checks start only after
        /// the realtime connection attempt finishes, whether it succeeded or failed, because
        /// InitializeRealtimeAsync catches its own errors.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // SizeChanged handles later resizes; this call sets the layout for the initial size.
            UpdateResponsiveLayout(ActualWidth);
            UpdateRealtimeAlertVisibility();
            // Awaiting here means a slow hub connection delays the start of the tenant-status and
            // update timers.
            await InitializeRealtimeAsync();
            InitializeTenantStatusMonitor();
            StartDesktopUpdateChecks();
        }

        /// <summary>
        /// Reads the check interval in hours from app settings, defaulting to 6. Non-numeric, zero
        /// or negative values keep the default, and larger values are clamped to 24: "48" gives 24
        /// hours, "0" stays 6, "3" gives 3. The timer is started, and one immediate check is fired
        /// as the startup check.
        /// </summary>
        private void StartDesktopUpdateChecks()
        {
            var interval = TimeSpan.FromHours(6);
            if (int.TryParse(ConfigurationManager.AppSettings["DesktopUpdates.CheckIntervalHours"], out var configuredHours) && configuredHours > 0)
            {
                interval = TimeSpan.FromHours(Math.Clamp(configuredHours, 1, 24));
            }

            _updateCheckTimer = new DispatcherTimer
            {
                Interval = interval
            };

            // Periodic checks pass isStartup false, so their failures are not reported in the
            // feed.
            _updateCheckTimer.Tick += async (_, _) => await CheckForDesktopUpdateAsync(false);
            _updateCheckTimer.Start();
            // The startup check is fire-and-forget; only this call surfaces a failed check in the
            // activity feed.
            _ = CheckForDesktopUpdateAsync(isStartup: true);
        }

        /// <summary>
        /// Asks DesktopUpdateService for an update and returns quietly if there is none. It adds a
        /// feed entry and prompts the user. Optional updates can be declined; declining a mandatory
        /// one shuts the app down. Accepting downloads and launches the installer, and the app
        /// shuts down only when the service reports a successful launch. Exceptions are reported in
        /// the feed only on the startup check.
        /// </summary>
        private async Task CheckForDesktopUpdateAsync(bool isStartup)
        {
            try
            {
                // A null result is treated the same as "no update available".
                var result = await _desktopUpdateService.CheckForUpdateAsync();
                if (result is null || !result.IsUpdateAvailable)
                {
                    return;
                }

                // Optional updates for the same version are asked about once per session
                // (case-insensitive compare). Mandatory updates skip this check and prompt on
                // every tick.
                if (!result.IsMandatory &&
                    string.Equals(_lastPromptedUpdateVersion, result.Manifest.Version, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Recorded before the dialog opens, so declining an optional update still prevents
                // a repeat prompt for that version.
                _lastPromptedUpdateVersion = result.Manifest.Version;

                // Uses the manifest's announcement text, trimmed, when present; otherwise a
                // generic "Version X is now available." line.
                var announcement = string.IsNullOrWhiteSpace(result.Manifest.AnnouncementMessage)
                    ? $"Version {result.Manifest.Version} is now available."
                    : result.Manifest.AnnouncementMessage.Trim();

                AddDashboardEvent(
                    result.IsMandatory ? "Required Update" : "Update Available",
                    announcement,
                    icon: "⬇",
                    accent: result.IsMandatory ? "#EF4444" : "#2563EB");

                // The prompt shows the announcement, the running version and the manifest version,
                // then asks whether to install now.
                var promptText =
                    $"{announcement}\n\n" +
                    $"Current version: {result.CurrentVersion}\n" +
                    $"Latest version: {result.Manifest.Version}\n\n" +
                    "Install now?";

                if (result.IsMandatory)
                {
                    promptText += "\n\nThis update is required to continue using the app.";
                }

                // Mandatory updates get an OK-only dialog and optional ones get Yes/No; the result
                // check below uses the button set that was shown.
                var choice = MessageBox.Show(
                    promptText,
                    result.IsMandatory ? "Required Update" : "Update Available",
                    result.IsMandatory ? MessageBoxButton.OK : MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Declining means any result other than OK for mandatory updates, or other than
                // Yes for optional ones. A declined mandatory update shows a warning and shuts the
                // application down; a declined optional one just returns.
                if (result.IsMandatory ? choice != MessageBoxResult.OK : choice != MessageBoxResult.Yes)
                {
                    if (result.IsMandatory)
                    {
                        MessageBox.Show(
                            "A required update was declined. The app will now close.",
                            "Update Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        System.Windows.Application.Current.Shutdown();
                    }

                    return;
                }

                // When the service reports that the installer did not launch, no message is shown
                // and the app keeps running.
                var launched = await _desktopUpdateService.DownloadAndLaunchInstallerAsync(result.Manifest);
                if (launched)
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // Periodic failures are silent so that an offline machine is not repeatedly
                // flooded with feed entries.
                if (isStartup)
                {
                    AddDashboardEvent("Update Check Failed", ex.Message, icon: "⚠", accent: "#EF4444");
                }
            }
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateResponsiveLayout(e.NewSize.Width);
        }

        /// <summary>
        /// Adapts the dashboard to the window width. Metrics columns: below 1100 one column, below
        /// 1400 two, below 1800 three, otherwise four. Below 1360 the job board and right panel
        /// stack in two rows; otherwise they sit side by side. For example 1300 gives two metric
        /// columns and stacked panels, while 1500 gives three columns and side-by-side panels.
        /// Returns early when any named element is not yet available.
        /// </summary>
        private void UpdateResponsiveLayout(double width)
        {
            if (MetricsGrid == null || MainContentGrid == null || JobBoardCard == null || RightSidebarPanel == null)
            {
                return;
            }

            MetricsGrid.Columns = width switch
            {
                < 1100 => 1,
                < 1400 => 2,
                < 1800 => 3,
                _ => 4
            };

            // This threshold is separate from the metrics breakpoints, so between 1360 and 1399
            // the panels sit side by side while metrics still use two columns.
            var stackVertically = width < 1360;

            // The stacked layout spans both panels over two columns and moves the margin from the
            // right edge to the vertical gap.
            if (stackVertically)
            {
                Grid.SetColumn(JobBoardCard, 0);
                Grid.SetRow(JobBoardCard, 0);
                Grid.SetColumnSpan(JobBoardCard, 2);
                JobBoardCard.Margin = new Thickness(0, 0, 0, 16);

                Grid.SetColumn(RightSidebarPanel, 0);
                Grid.SetRow(RightSidebarPanel, 1);
                Grid.SetColumnSpan(RightSidebarPanel, 2);
                RightSidebarPanel.Margin = new Thickness(0, 16, 0, 0);
            }
            else
            {
                Grid.SetColumn(JobBoardCard, 0);
                Grid.SetRow(JobBoardCard, 0);
                Grid.SetColumnSpan(JobBoardCard, 1);
                JobBoardCard.Margin = new Thickness(0, 0, 12, 0);

                Grid.SetColumn(RightSidebarPanel, 1);
                Grid.SetRow(RightSidebarPanel, 0);
                Grid.SetColumnSpan(RightSidebarPanel, 1);
                RightSidebarPanel.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Resolves the hub URL and reports "Realtime Offline" when none can be built. Otherwise it
        /// creates the service, subscribes all four event handlers, then starts the connection. Any
        /// failure, including one from StartAsync, becomes a feed entry instead of an exception, so
        /// MainWindow_Loaded always continues.
        /// </summary>
        private async Task InitializeRealtimeAsync()
        {
            try
            {
                // A null result covers both a missing tenant host and an error while reading
                // settings.
                var hubUrl = await ResolveSignalRHubUrlAsync();
                if (string.IsNullOrWhiteSpace(hubUrl))
                {
                    AddDashboardEvent("Realtime Offline", "Tenant host is not configured for live updates.", icon: "⚠", accent: "#EF4444");
                    return;
                }

                // The service is assigned before StartAsync, so even a failed start leaves it here
                // for OnClosed to dispose.
                _signalRService = new SignalRService(hubUrl);
                // Dispatcher.Invoke runs each handler synchronously on the UI thread; the handlers
                // need that because they change bound collections and controls.
                _signalRService.OnNewIntakeReceived += payload => Dispatcher.Invoke(() => HandleNewIntakeEvent(payload));
                _signalRService.OnWorkOrderStatusChanged += payload => Dispatcher.Invoke(() => HandleWorkOrderStatusEvent(payload));
                _signalRService.OnNewNotificationPending += payload => Dispatcher.Invoke(() => HandleNotificationEvent(payload));
                _signalRService.OnNotificationStatusChanged += payload => Dispatcher.Invoke(() => HandleNotificationStatusEvent(payload));

                // Handlers are attached before starting, so no event can arrive on a connection
                // that has no subscribers.
                await _signalRService.StartAsync();
                AddDashboardEvent("Realtime Connected", "Live shop updates enabled.", icon: "⚡", accent: "#10B981");
            }
            catch (Exception ex)
            {
                AddDashboardEvent("Realtime Offline", $"Unable to connect: {ex.Message}", icon: "⚠", accent: "#EF4444");
            }
        }

        private static string? BuildSignalRHubUrl(string? host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }

            // Trimming whitespace first lets a value with leading spaces still be recognised as
            // having a scheme.
            host = host.Trim();
            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return host.TrimEnd('/') + "/workshophub";
            }

            // Bare hosts default to https; plain http is used only when the stored value asks for
            // it explicitly.
            return "https://" + host.TrimEnd('/') + "/workshophub";
        }

        /// <summary>
        /// Picks a host in this order: the stored canonical host, then the stored tenant slug plus
        /// a fixed domain suffix, then the slug from TenantStorageSyncService's current
        /// configuration. The result goes through BuildSignalRHubUrl. It reads the local database
        /// in both modes. If that read throws, null is returned and the provisioning fallback is
        /// not tried.
        /// </summary>
        private async Task<string?> ResolveSignalRHubUrlAsync()
        {
            try
            {
                using var context = new WorkshopDbContext();
                var settings = await context.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
                var host = settings?.TenantCanonicalHost;

                // The stored slug is used only when no canonical host is stored.
                if (string.IsNullOrWhiteSpace(host) && !string.IsNullOrWhiteSpace(settings?.TenantSlug))
                {
                    host = settings.TenantSlug + ".app.workshop-tenants.example";
                }

                if (string.IsNullOrWhiteSpace(host))
                {
                    // Last resort when the local settings give neither host nor slug; a null
                    // configuration or blank slug leaves host empty, so the result is null.
                    var provisioning = TenantStorageSyncService.Instance.CurrentConfiguration;
                    if (!string.IsNullOrWhiteSpace(provisioning?.Slug))
                    {
                        host = provisioning.Slug + ".app.workshop-tenants.example";
                    }
                }

                return BuildSignalRHubUrl(host);
            }
            catch
            {
                // Any failure returns null, which InitializeRealtimeAsync reports as "Realtime
                // Offline".
                return null;
            }
        }

        /// <summary>
        /// Runs during construction, so its dialogs appear before the dashboard is shown. Local
        /// mode only. It first shows a one-time notice when App.DatabaseSeededOnStartup says sample
        /// staff were created. It then opens the company settings dialog when no settings row
        /// exists or the name is blank or still the seeded placeholder. Errors are shown in a
        /// message box and construction continues.
        /// </summary>
        private void InitializeDatabase()
        {
            try
            {
                // Cloud mode keeps its settings on the server, so neither the seeding notice nor
                // the first-run check applies.
                if (IsCloudApiMode())
                {
                    return;
                }

                // The flag is set elsewhere at startup; here it only decides whether to show the
                // sample-data notice.
                if (App.DatabaseSeededOnStartup)
                {
                    MessageBox.Show(
                        "Sample staff members (John Doe, Jane Doe, Alex Smith, and others) were created so you can manage work immediately.\n\nVisit the Staff Management window to review, rename, or remove them before going live.",
                        "First Run Setup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // Check if this is first run and prompt for settings
                using var context = new WorkshopDbContext();
                // Only the first row is checked; the same placeholder test is used by
                // LoadCompanyBrandingAsync.
                var settings = context.CompanySettings.FirstOrDefault();
                if (settings == null || string.IsNullOrWhiteSpace(settings.CompanyName) || settings.CompanyName == "Your Company Name")
                {
                    // First run - open settings window
                    var settingsWindow = new CompanySettingsWindow();
                    // Modal, so construction waits until the user closes the settings dialog;
                    // LoadCompanyBrandingAsync has not yet been started at this point.
                    settingsWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures are reported, but the window still finishes construction and the
                // dashboard load runs.
                MessageBox.Show($"Database initialization error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cloud mode only. Creates the monitor and a 60-second poll timer, then runs one check
        /// immediately so a suspended tenant is caught at startup. Setup errors are swallowed and
        /// the app runs without monitoring.
        /// </summary>
        private void InitializeTenantStatusMonitor()
        {
            try
            {
                if (!IsCloudApiMode())
                {
                    return;
                }

                _tenantStatusMonitor = new TenantStatusMonitor();
                // Status is polled every 60 seconds; each tick awaits the check inside an async
                // lambda.
                _tenantStatusTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(60)
                };

                _tenantStatusTimer.Tick += async (_, _) => await CheckTenantStatusAsync();
                _tenantStatusTimer.Start();

                // Fire-and-forget first check, so a suspension is noticed without waiting a full
                // interval.
                _ = CheckTenantStatusAsync();
            }
            catch
            {
                // Ignore monitor initialization issues - the app can still run offline.
            }
        }

        /// <summary>
        /// Applies one status result. When the tenant is reported inactive it disables the window
        /// and shows the suspension notice; when it is active again it closes the notice,
        /// re-enables the window and tells the user. A null snapshot or any exception leaves the
        /// state unchanged. For example inactive, inactive, active gives one suspension, no second
        /// window, then one reactivation message.
        /// </summary>
        private async Task CheckTenantStatusAsync()
        {
            if (_tenantStatusMonitor is null)
            {
                return;
            }

            try
            {
                // Null means the check could not get an answer; that is treated as "no news" and
                // never as suspension.
                var snapshot = await _tenantStatusMonitor.CheckAsync();
                if (snapshot is null)
                {
                    // Network or server issues - allow the user to keep working.
                    return;
                }

                // The active branch reacts only when a suspension is in force; otherwise it just
                // records the state.
                if (snapshot.IsActive)
                {
                    // Reactivation clears both flags, closes the notice if it is still open and
                    // re-enables the window before telling the user.
                    if (_isTenantSuspended)
                    {
                        _isTenantSuspended = false;
                        _lastTenantIsActive = true;
                        if (_suspendedWindow is not null)
                        {
                            _suspendedWindow.Close();
                            _suspendedWindow = null;
                        }

                        IsEnabled = true;
                        MessageBox.Show(
                            "Your NorveVo account is active again. You can continue using the desktop app.",
                            "Account Reactivated",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        // No suspension in force, so only the last-known state is updated;
                        // snapshot.IsActive is true in this branch.
                        _lastTenantIsActive = snapshot.IsActive;
                    }
                }
                else
                {
                    // Suspension starts only on a change from active to inactive while not already
                    // suspended, so repeated inactive polls do nothing further.
                    if (!_isTenantSuspended && _lastTenantIsActive)
                    {
                        _isTenantSuspended = true;
                        _lastTenantIsActive = false;
                        IsEnabled = false;

                        if (_suspendedWindow is null)
                        {
                            _suspendedWindow = new TenantSuspendedWindow
                            {
                                Owner = this
                            };
                            // Closing the notice only clears this field. _isTenantSuspended stays
                            // true, so the window remains disabled and the notice is not reopened
                            // until an active result arrives.
                            _suspendedWindow.Closed += (_, _) => _suspendedWindow = null;
                            _suspendedWindow.Show();
                        }
                    }
                    else
                    {
                        // Reached when already suspended; records the inactive state without
                        // showing anything.
                        _lastTenantIsActive = snapshot.IsActive;
                    }
                }
            }
            catch
            {
                // Swallow errors so a single failed check never closes the app.
            }
        }

        /// <summary>
        /// Hides the Financial Center button unless the role is Owner or Manager, and the Reports
        /// button unless the role is Owner. If the Financial Center button is missing it returns
        /// before the Reports button is touched.
        /// </summary>
        private void ConfigureRoleAccess()
        {
            if (FinancialCenterButton == null)
            {
                return;
            }

            // Visibility only hides the entry points; OpenFinancialOverview_Click and
            // OpenReports_Click repeat the same checks.
            var canAccessFinancialCenter = IsCurrentUserPrivileged();
            FinancialCenterButton.Visibility = canAccessFinancialCenter
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Reports are limited to Owner, a narrower set than the financial view, which also
            // allows Manager.
            if (ReportsButton != null)
            {
                var isOwner = IsCurrentUserOwner();
                ReportsButton.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Case-insensitive: "owner" and "MANAGER" both pass, and a missing role (null) fails both
        /// comparisons.
        /// </summary>
        private static bool IsCurrentUserPrivileged()
        {
            var role = GetCurrentUserRole();

            return string.Equals(role, "Owner", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Manager", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCurrentUserOwner()
        {
            return string.Equals(GetCurrentUserRole(), "Owner", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the role that login stored in application properties under "CurrentUserRole". A
        /// missing key, a missing application or a non-string value gives null, which grants
        /// neither role. LogoutButton_Click removes the key.
        /// </summary>
        private static string? GetCurrentUserRole()
        {
            if (Application.Current?.Properties != null &&
                Application.Current.Properties.Contains("CurrentUserRole"))
            {
                return Application.Current.Properties["CurrentUserRole"] as string;
            }

            return null;
        }

        /// <summary>
        /// Refreshes every dashboard figure and list. In cloud mode one summary call supplies
        /// everything, and ApplyDashboardSummary applies it. Locally it runs count queries against
        /// a single context, then fills the job board, notification previews and inventory alerts
        /// from that same context. Apart from disposal, the local path makes synchronous EF Core
        /// calls. It is called from the constructor, the five-minute timer, OnActivated, realtime
        /// handlers and status updates, so calls can overlap.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            try
            {
                // The cloud path returns right after applying the summary; none of the local
                // queries below run.
                if (IsCloudApiMode())
                {
                    var cloudSummary = await _tenantApiClient.GetDashboardSummaryAsync();
                    ApplyDashboardSummary(cloudSummary);
                    return;
                }

                // One context serves all queries and the three Load* helpers, and it is disposed
                // when the method returns.
                await using var context = new WorkshopDbContext();
                // Days use local time, and each window is half-open: from midnight up to but
                // excluding the next midnight.
                var today = DateTime.Now.Date;
                var tomorrow = today.AddDays(1);
                var yesterday = today.AddDays(-1);
                var todaysCheckins = context.VehicleIntakes.Count(i => i.SubmittedAt >= today && i.SubmittedAt < tomorrow);
                var yesterdaysCheckins = context.VehicleIntakes.Count(i => i.SubmittedAt >= yesterday && i.SubmittedAt < today);
                // The seven days before today, excluding today; for example on the 10th this
                // covers the 3rd through the 9th.
                var lastSevenDayStart = today.AddDays(-7);
                var lastSevenDaysCount = context.VehicleIntakes.Count(i => i.SubmittedAt >= lastSevenDayStart && i.SubmittedAt < today);

                TodaysCheckinsText.Text = todaysCheckins.ToString();
                CheckinsChangeText.Text = FormatDailyDelta(todaysCheckins - yesterdaysCheckins);
                // Compares today with the average of the previous seven days. For example 14
                // intakes in the last week give an average of 2, and 3 today gives (3 - 2) / 2 *
                // 100 = 50, shown as "+50% vs 7-day avg".
                if (lastSevenDaysCount > 0)
                {
                    var dailyAverage = lastSevenDaysCount / 7d;
                    var comparison = dailyAverage == 0
                        ? todaysCheckins > 0 ? 100 : 0
                        : ((todaysCheckins - dailyAverage) / dailyAverage) * 100;
                    CheckinsComparisonText.Text = $"{FormatPercent(comparison)} vs 7-day avg";
                }
                else
                {
                    // With no intakes in the prior seven days a percentage cannot be computed, so
                    // a sentence is shown instead.
                    CheckinsComparisonText.Text = todaysCheckins > 0 ? "Busier than last week" : "No intakes in the past week";
                }
                PendingCheckinsText.Text = context.VehicleIntakes.Count(i => i.Status == IntakeStatus.Pending).ToString();
                OpenNotificationsText.Text = context.CustomerNotifications.Count(n => n.Status == NotificationStatus.Pending).ToString();
                ActiveCustomersText.Text = context.Customers.Count(c => c.IsActive).ToString();
                TotalCustomersText.Text = $"{ActiveCustomersText.Text} active customers";
                if (CurrentDateText != null)
                    CurrentDateText.Text = DateTime.Now.ToString("f");
                // "Active" means any status other than Completed or Cancelled; the same rule
                // drives the job board and utilisation.
                var activeWorkOrders = context.WorkOrders.Count(w => w.Status != WorkOrderStatus.Completed && w.Status != WorkOrderStatus.Cancelled);
                ActiveWorkOrdersText.Text = activeWorkOrders.ToString();

                // Although the field is named for appointments, it counts orders with status
                // Completed whose CompletedDate falls on today's date.
                var todayAppointments = context.WorkOrders.Count(w => w.CompletedDate.HasValue && w.CompletedDate.Value.Date == today && w.Status == WorkOrderStatus.Completed);
                TodayAppointmentsText.Text = $"{todayAppointments} completed today";

                var pendingApprovals = context.WorkOrders.Count(w => w.Status == WorkOrderStatus.AwaitingApproval);
                PendingApprovalsText.Text = pendingApprovals.ToString();
                if (PendingApprovalsBannerTitleText != null)
                {
                    PendingApprovalsBannerTitleText.Text = pendingApprovals == 1
                        ? "1 Pending Customer Approval"
                        : $"{pendingApprovals} Pending Customer Approvals";
                }

                // Outstanding invoices are those neither Paid nor Cancelled. This IQueryable is
                // enumerated twice: once for the balances and once for the count.
                var outstandingInvoices = context.Invoices.Where(i => i.Status != InvoiceStatus.Paid && i.Status != InvoiceStatus.Cancelled);
                var outstandingBalances = outstandingInvoices.Select(i => i.TotalAmount - i.AmountPaid).ToList();
                // Only positive balances are summed, but the count below includes every unpaid
                // invoice. For example balances 100, -20 and 50 give an amount of 150 across 3
                // unpaid invoices.
                decimal outstandingAmount = outstandingBalances.Where(balance => balance > 0).Sum();
                // The amount is formatted as currency using the current culture.
                var outstandingCount = outstandingInvoices.Count();
                OutstandingAmountText.Text = outstandingAmount.ToString("C");
                OutstandingInvoicesText.Text = outstandingCount == 1 ? "1 unpaid invoice" : $"{outstandingCount} unpaid invoices";

                // The denominator counts active staff whose role is SeniorTechnician or
                // Technician. The numerator counts distinct technician IDs assigned to active
                // orders, without restricting them to that staff set.
                var totalTechs = context.Staff.Count(s => s.IsActive && (s.Role == StaffRole.SeniorTechnician || s.Role == StaffRole.Technician));
                var techsWithWork = context.WorkOrders
                    .Where(w => w.AssignedTechnicianId != null && w.Status != WorkOrderStatus.Completed && w.Status != WorkOrderStatus.Cancelled)
                    .Select(w => w.AssignedTechnicianId)
                    .Distinct()
                    .Count();

                if (totalTechs > 0)
                {
                    // Integer truncation: 2 of 3 technicians gives 66.67, shown as 66%.
                    var utilization = (int)((double)techsWithWork / totalTechs * 100);
                    TechUtilizationText.Text = $"{utilization}%";
                    TechUtilizationDetails.Text = $"{techsWithWork} of {totalTechs} techs active";

                    var maxBarWidth = 280.0;
                    // The bar scales a fixed 280-unit width, so 75% gives 210; the XAML bar must
                    // expect that maximum.
                    TechUtilizationBar.Width = maxBarWidth * utilization / 100;
                }
                else
                {
                    TechUtilizationText.Text = "0%";
                    TechUtilizationDetails.Text = "No technicians available";
                    TechUtilizationBar.Width = 0;
                }

                // These helpers use the same context, so they must run before it is disposed at
                // the end of this method.
                LoadActiveJobs(context);
                LoadNotificationPreviews(context);
                LoadInventoryAlerts(context);
            }
            catch (Exception ex)
            {
                // Errors appear in a message box that includes the stack trace. Since timers,
                // activation and realtime events all call this method, a persistent failure can
                // show repeated dialogs.
                MessageBox.Show($"Error loading dashboard: {ex.Message}\n\n{ex.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cloud mode only. Fires five API reads in parallel and discards the results; any failure
        /// is ignored, because the screens fetch their own data when opened.
        /// </summary>
        private async Task WarmupCloudCacheAsync()
        {
            if (!IsCloudApiMode())
            {
                return;
            }

            try
            {
                // Task.WhenAll rethrows the first failure after all calls finish, and the catch
                // below ignores it.
                await Task.WhenAll(
                    _tenantApiClient.GetCustomersAsync(),
                    _tenantApiClient.GetStaffAsync(),
                    _tenantApiClient.GetInventoryAsync(),
                    _tenantApiClient.GetInvoicesAsync(count: 50),
                    _tenantApiClient.SearchWorkOrdersAsync(count: 50));
            }
            catch
            {
                // Non-blocking warmup; screens will attempt direct fetch when opened.
            }
        }

        /// <summary>
        /// Like most navigation handlers, this opens the child modally through ShowChildWindow,
        /// which hides the dashboard until the child closes.
        /// </summary>
        private void OpenInvoices_Click(object sender, RoutedEventArgs e)
        {
            var invoiceWindow = new InvoiceManagement();
            ShowChildWindow(invoiceWindow, showDialog: true);
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new CompanySettingsWindow();
            ShowChildWindow(settingsWindow, showDialog: true);
            // ShowDialog blocks, so branding is reloaded only after the settings dialog has
            // closed, picking up any saved name or logo.
            _ = LoadCompanyBrandingAsync();
        }

        /// <summary>
        /// Opens the work-order window pre-filtered to AwaitingApproval, modally, without an owner
        /// and without hiding the dashboard.
        /// </summary>
        private void ReviewPendingApprovals_Click(object sender, RoutedEventArgs e)
        {
            new WorkOrderWindow(WorkOrderStatus.AwaitingApproval).ShowDialog();
        }

        /// <summary>
        /// Five-minute refresh; each tick awaits a full LoadDashboardDataAsync.
        /// </summary>
        private void StartDashboardTimer()
        {
            _dashboardTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5)
            };

            _dashboardTimer.Tick += async (s, e) => await LoadDashboardDataAsync();
            _dashboardTimer.Start();
        }

        /// <summary>
        /// Sets the buttons to match the initial "no filter" state.
        /// </summary>
        private void InitializeJobBoardFilters()
        {
            UpdateJobFilterButtonStyles(null);
        }

        /// <summary>
        /// Rebuilds the job board from the search text and the status filter, keeping the 8 newest
        /// matches. Blank text and the placeholder mean no text filter. Cloud mode sends the term
        /// and the status name to the API and keeps 50 results. Locally, all active orders
        /// (optionally one status) are loaded and then matched in memory.
        /// </summary>
        private async Task ApplyGlobalSearchAsync(string searchText)
        {
            // The API receives the status as the enum name, or null when no filter is set.
            if (IsCloudApiMode())
            {
                var cloudFiltered = await _tenantApiClient.SearchWorkOrdersAsync(
                    search: string.IsNullOrWhiteSpace(searchText) || string.Equals(searchText, GlobalSearchPlaceholder, StringComparison.OrdinalIgnoreCase)
                        ? null
                        : searchText,
                    status: _jobBoardStatusFilter?.ToString(),
                    count: 50);

                // Results are re-sorted on the client and cut to 8; the API fields are used as
                // already formatted.
                var localView = cloudFiltered
                    .OrderByDescending(w => w.CreatedDate)
                    .Take(8)
                    .Select(w => new WorkOrderSummaryViewModel
                    {
                        WorkOrderId = w.WorkOrderId,
                        WorkOrderNumber = w.WorkOrderNumber,
                        VehicleInfo = w.Vehicle,
                        CustomerName = w.CustomerName,
                        Status = w.Status,
                        CreatedDate = w.CreatedDate
                    })
                    .ToList();

                ActiveWorkOrders.Clear();
                foreach (var item in localView)
                {
                    ActiveWorkOrders.Add(item);
                }

                return;
            }

            // Local search uses its own short-lived context, separate from the dashboard reload.
            using var context = new WorkshopDbContext();
            var query = context.WorkOrders
                .AsNoTracking()
                .Include(w => w.Customer)
                .Include(w => w.Vehicle)
                .Where(w => w.Status != WorkOrderStatus.Completed && w.Status != WorkOrderStatus.Cancelled);

            // Same status rule as LoadActiveJobs, so both views of the job board agree.
            if (_jobBoardStatusFilter.HasValue)
            {
                query = query.Where(w => w.Status == _jobBoardStatusFilter.Value);
            }

            // Open orders are loaded into memory, so the text match below runs in C# and not in
            // SQL.
            var filtered = query.ToList();

            // Text filtering is skipped for a blank term or the placeholder, so the board shows
            // all open orders for the current status filter.
            if (!string.IsNullOrWhiteSpace(searchText) &&
                !string.Equals(searchText, GlobalSearchPlaceholder, StringComparison.OrdinalIgnoreCase))
            {
                // Case-insensitive substring match on the trimmed term. It checks work-order
                // number, customer first, last and full name, and vehicle make, model and licence
                // plate. For example "ab12" matches plate "AB12 XYZ".
                var term = searchText.Trim().ToLowerInvariant();
                filtered = filtered.Where(w =>
                    (!string.IsNullOrEmpty(w.WorkOrderNumber) && w.WorkOrderNumber.ToLowerInvariant().Contains(term)) ||
                    (w.Customer != null &&
                        ((!string.IsNullOrEmpty(w.Customer.FirstName) && w.Customer.FirstName.ToLowerInvariant().Contains(term)) ||
                         (!string.IsNullOrEmpty(w.Customer.LastName) && w.Customer.LastName.ToLowerInvariant().Contains(term)) ||
                         (!string.IsNullOrEmpty(w.Customer.FullName) && w.Customer.FullName.ToLowerInvariant().Contains(term)))) ||
                    (w.Vehicle != null &&
                        ((!string.IsNullOrEmpty(w.Vehicle.Make) && w.Vehicle.Make.ToLowerInvariant().Contains(term)) ||
                         (!string.IsNullOrEmpty(w.Vehicle.Model) && w.Vehicle.Model.ToLowerInvariant().Contains(term)) ||
                         (!string.IsNullOrEmpty(w.Vehicle.LicensePlate) && w.Vehicle.LicensePlate.ToLowerInvariant().Contains(term))))
                ).ToList();
            }

            // Vehicle text is built as "Year Make Model", with fixed fallback strings when the
            // vehicle or customer is missing.
            var finalView = filtered
                .OrderByDescending(w => w.CreatedDate)
                .Take(8)
                .Select(w => new WorkOrderSummaryViewModel
                {
                    WorkOrderId = w.WorkOrderId,
                    WorkOrderNumber = w.WorkOrderNumber,
                    VehicleInfo = w.Vehicle != null
                        ? $"{w.Vehicle.Year} {w.Vehicle.Make} {w.Vehicle.Model}"
                        : "Vehicle not specified",
                    CustomerName = w.Customer?.FullName ?? "Customer not specified",
                    Status = w.Status.ToString(),
                    CreatedDate = w.CreatedDate
                })
                .ToList();

            ActiveWorkOrders.Clear();
            foreach (var item in finalView)
            {
                ActiveWorkOrders.Add(item);
            }
        }

        /// <summary>
        /// Highlights the button whose key matches and gives the others the secondary style. The
        /// keys must match both the buttons' Tag strings and WorkOrderStatus names. Null clears all
        /// highlights, and missing buttons return early.
        /// </summary>
        private void UpdateJobFilterButtonStyles(string? statusKey)
        {
            if (JobFilterBookedButton == null || JobFilterInProgressButton == null || JobFilterReadyButton == null)
            {
                return;
            }

            // FindResource throws if either style key cannot be found in the resource lookup
            // chain.
            var primaryStyle = (Style)FindResource("PrimaryBtn");
            var secondaryStyle = (Style)FindResource("SecondaryBtn");

            JobFilterBookedButton.Style = statusKey == "Booked" ? primaryStyle : secondaryStyle;
            JobFilterInProgressButton.Style = statusKey == "InProgress" ? primaryStyle : secondaryStyle;
            JobFilterReadyButton.Style = statusKey == "Ready" ? primaryStyle : secondaryStyle;
        }

        /// <summary>
        /// Every text change runs a search once the window has loaded, including the placeholder
        /// swaps made by the focus handlers. Errors are reported in the event feed instead of a
        /// dialog.
        /// </summary>
        private async void GlobalSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The constructor sets the placeholder before the window loads; this guard stops that
            // change from starting a search.
            if (!IsLoaded)
            {
                return;
            }

            var raw = GlobalSearchBox.Text;
            try
            {
                await ApplyGlobalSearchAsync(raw);
            }
            catch (Exception ex)
            {
                AddDashboardEvent("Search Failed", ex.Message, icon: "⚠", accent: "#EF4444");
            }
        }

        /// <summary>
        /// Clears the placeholder on focus so the user types into an empty box; this change also
        /// triggers a search with empty text.
        /// </summary>
        private void GlobalSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (GlobalSearchBox.Text == GlobalSearchPlaceholder)
            {
                GlobalSearchBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Restores the placeholder when the box is left empty, then explicitly refreshes the board
        /// without a text filter.
        /// </summary>
        private void GlobalSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(GlobalSearchBox.Text))
            {
                GlobalSearchBox.Text = GlobalSearchPlaceholder;
                _ = ApplyGlobalSearchAsync(string.Empty);
            }
        }

        /// <summary>
        /// Every activation reloads the dashboard, including returning from a child window, because
        /// ShowChildWindow calls Activate on close.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Opens a child window owned by this one and hides the dashboard meanwhile. The child's
        /// Closed handler shows and activates the dashboard again, which also triggers a reload
        /// through OnActivated. With showDialog the call blocks until the child closes. A null
        /// child does nothing and leaves the dashboard visible.
        /// </summary>
        private void ShowChildWindow(Window childWindow, bool showDialog = false)
        {
            if (childWindow == null)
            {
                return;
            }

            // The owner must be set before Hide and before showing the child, so the child is tied
            // to this window.
            childWindow.Owner = this;
            Hide();

            // Registered before the child is shown, so the handler is in place for both modal and
            // modeless use.
            childWindow.Closed += (_, _) =>
            {
                Show();
                Activate();
            };

            // For dialogs the dashboard has already been restored by the Closed handler by the
            // time ShowDialog returns.
            if (showDialog)
            {
                childWindow.ShowDialog();
                return;
            }

            childWindow.Show();
        }

        private void OpenInventory_Click(object sender, RoutedEventArgs e)
        {
            var inventoryWindow = new InventoryManagement();
            ShowChildWindow(inventoryWindow, showDialog: true);
        }

        /// <summary>
        /// Checked again at click time, so the role rule holds even if the button is shown.
        /// </summary>
        private void OpenReports_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCurrentUserOwner())
            {
                MessageBox.Show(
                    "Only the owner can access detailed reports.",
                    "Access Denied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            var reportsWindow = new ReportsWindow();
            ShowChildWindow(reportsWindow, showDialog: true);
        }

        /// <summary>
        /// Owners and managers only, matching ConfigureRoleAccess.
        /// </summary>
        private void OpenFinancialOverview_Click(object sender, RoutedEventArgs e)
        {
            if (!IsCurrentUserPrivileged())
            {
                MessageBox.Show(
                    "Revenue data is restricted to owners and managers.",
                    "Access Denied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var financialWindow = new FinancialOverviewWindow();
            ShowChildWindow(financialWindow, showDialog: true);
        }

        private void OpenWorkOrders_Click(object sender, RoutedEventArgs e)
        {
            var workOrderWindow = new WorkOrderWindow();
            ShowChildWindow(workOrderWindow, showDialog: true);
        }

        private void OpenVehicleReports_Click(object sender, RoutedEventArgs e)
        {
            var reportWindow = new VehicleReportWindow();
            ShowChildWindow(reportWindow, showDialog: true);
        }

        private void VehicleButton_Click(object sender, RoutedEventArgs e)
        {
            var fleetWindow = new VehicleFleetWindow();
            ShowChildWindow(fleetWindow, showDialog: true);
        }

        /// <summary>
        /// Toggles the status filter from the button's Tag. Clicking the active filter clears it;
        /// clicking another replaces it. Then it highlights the matching button and reruns the
        /// search with the current text. A sender that is not a Button, a non-string Tag, or a Tag
        /// that is not a WorkOrderStatus name is ignored.
        /// </summary>
        private void JobFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string statusKey)
            {
                return;
            }

            // Parsing is case-sensitive, so the Tag must match an enum name exactly, for example
            // "InProgress".
            if (!Enum.TryParse<WorkOrderStatus>(statusKey, out var status))
            {
                return;
            }

            // Nullable comparison: when no filter is set, this is false and the clicked status
            // becomes the filter.
            if (_jobBoardStatusFilter == status)
            {
                _jobBoardStatusFilter = null;
                UpdateJobFilterButtonStyles(null);
            }
            else
            {
                _jobBoardStatusFilter = status;
                UpdateJobFilterButtonStyles(statusKey);
            }

            // Passing the box's text as is is fine even when it holds the placeholder, because the
            // search treats it as no term.
            _ = ApplyGlobalSearchAsync(GlobalSearchBox.Text);
        }

        /// <summary>
        /// Opens a blank work-order form modally, centred on the dashboard, without hiding the
        /// dashboard.
        /// </summary>
        private void NewWorkOrder_Click(object sender, RoutedEventArgs e)
        {
            var detailWindow = new WorkshopSuite.Views.WorkOrderDetailWindow(null)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            detailWindow.ShowDialog();
        }

        private void OpenCustomerManagement_Click(object sender, RoutedEventArgs e)
        {
            var customerWindow = new CustomerManagement();
            ShowChildWindow(customerWindow, showDialog: true);
        }

        private void OpenStaffManagement_Click(object sender, RoutedEventArgs e)
        {
            var staffWindow = new StaffManagement();
            ShowChildWindow(staffWindow, showDialog: true);
        }

        private void OpenIntakeDashboard_Click(object sender, RoutedEventArgs e)
        {
            var intakeWindow = new IntakeDashboard();
            ShowChildWindow(intakeWindow, showDialog: false);
        }

        /// <summary>
        /// Reuses an open Notification Center when one is loaded, otherwise creates one that clears
        /// the field when it closes. An existing window is brought forward and told to reload; that
        /// reload task is not awaited.
        /// </summary>
        private void OpenNotificationCenter_Click(object sender, RoutedEventArgs e)
        {
            // IsLoaded also catches a window object that exists but has not yet loaded, which is
            // then replaced by a new one.
            var existed = _notificationCenterWindow != null && _notificationCenterWindow.IsLoaded;
            if (!existed)
            {
                _notificationCenterWindow = new NotificationCenter();
                _notificationCenterWindow.Closed += (_, _) => _notificationCenterWindow = null;
            }

            // The field is non-null here because either it existed or it was just assigned.
            _notificationCenterWindow!.Show();
            _notificationCenterWindow.Activate();
            if (existed)
                _notificationCenterWindow.LoadNotificationsAsync();
        }

        /// <summary>
        /// Checked and Unchecked both apply the theme at once and persist it. Setting IsChecked
        /// from LoadTheme also raises these events.
        /// </summary>
        private void ThemeToggle_Checked(object sender, RoutedEventArgs e)
        {
            _isDarkTheme = true;
            ApplyTheme();
            SaveThemePreference();
        }

        private void ThemeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            _isDarkTheme = false;
            ApplyTheme();
            SaveThemePreference();
        }

        /// <summary>
        /// Swaps the shared brush keys to their Dark* or Light* variants in both the application
        /// and this window's resource dictionaries. Lookups that resolve in either place then see
        /// the new brushes. The window Background is set directly; the cast requires the resource
        /// to be a SolidColorBrush.
        /// </summary>
        private void ApplyTheme()
        {
            if (_isDarkTheme)
            {
                Application.Current.Resources["AppBackground"] = Application.Current.Resources["DarkAppBackground"];
                Application.Current.Resources["CardBackground"] = Application.Current.Resources["DarkCardBackground"];
                Application.Current.Resources["PrimaryText"] = Application.Current.Resources["DarkPrimaryText"];
                Application.Current.Resources["SecondaryText"] = Application.Current.Resources["DarkSecondaryText"];
                Application.Current.Resources["BorderColor"] = Application.Current.Resources["DarkBorderColor"];
                Application.Current.Resources["HoverBackground"] = Application.Current.Resources["DarkHoverBackground"];
                Application.Current.Resources["SidebarBackground"] = Application.Current.Resources["DarkSidebarBackground"];
                Application.Current.Resources["SidebarText"] = Application.Current.Resources["SidebarText"];

                // Window-level entries are set too, because this window's own dictionary is
                // searched before the application's.
                this.Resources["AppBackground"] = Application.Current.Resources["DarkAppBackground"];
                this.Resources["CardBackground"] = Application.Current.Resources["DarkCardBackground"];
                this.Resources["PrimaryText"] = Application.Current.Resources["DarkPrimaryText"];
                this.Resources["SecondaryText"] = Application.Current.Resources["DarkSecondaryText"];
                this.Resources["BorderColor"] = Application.Current.Resources["DarkBorderColor"];
                this.Resources["HoverBackground"] = Application.Current.Resources["DarkHoverBackground"];
                this.Resources["SidebarBackground"] = Application.Current.Resources["DarkSidebarBackground"];
                this.Resources["SidebarText"] = Application.Current.Resources["SidebarText"];

                // Background is assigned directly, not through a resource reference, so it changes
                // only when ApplyTheme runs again.
                this.Background = (SolidColorBrush)Application.Current.Resources["DarkAppBackground"];
            }
            else
            {
                Application.Current.Resources["AppBackground"] = Application.Current.Resources["LightAppBackground"];
                Application.Current.Resources["CardBackground"] = Application.Current.Resources["LightCardBackground"];
                Application.Current.Resources["PrimaryText"] = Application.Current.Resources["LightPrimaryText"];
                Application.Current.Resources["SecondaryText"] = Application.Current.Resources["LightSecondaryText"];
                Application.Current.Resources["BorderColor"] = Application.Current.Resources["LightBorderColor"];
                Application.Current.Resources["HoverBackground"] = Application.Current.Resources["LightHoverBackground"];
                Application.Current.Resources["SidebarBackground"] = Application.Current.Resources["LightSidebarBackground"];
                Application.Current.Resources["SidebarText"] = Application.Current.Resources["SidebarText"];

                this.Resources["AppBackground"] = Application.Current.Resources["LightAppBackground"];
                this.Resources["CardBackground"] = Application.Current.Resources["LightCardBackground"];
                this.Resources["PrimaryText"] = Application.Current.Resources["LightPrimaryText"];
                this.Resources["SecondaryText"] = Application.Current.Resources["LightSecondaryText"];
                this.Resources["BorderColor"] = Application.Current.Resources["LightBorderColor"];
                this.Resources["HoverBackground"] = Application.Current.Resources["LightHoverBackground"];
                this.Resources["SidebarBackground"] = Application.Current.Resources["LightSidebarBackground"];
                this.Resources["SidebarText"] = Application.Current.Resources["SidebarText"];

                this.Background = (SolidColorBrush)Application.Current.Resources["LightAppBackground"];
            }
        }

        /// <summary>
        /// Restores the saved theme at startup. Any failure reading settings falls back to light
        /// and applies it.
        /// </summary>
        private void LoadTheme()
        {
            try
            {
                var isDark = WorkshopSuite.Properties.Settings.Default.IsDarkTheme;
                _isDarkTheme = isDark;
                // When the saved value is true this raises Checked, which applies and saves the
                // theme again before ApplyTheme below.
                ThemeToggle.IsChecked = _isDarkTheme;
                ApplyTheme();
            }
            catch
            {
                // The fallback does not touch ThemeToggle, so the toggle's state may differ from
                // the applied light theme.
                _isDarkTheme = false;
                ApplyTheme();
            }
        }

        /// <summary>
        /// Persists the choice to user settings; failures are written to the console only.
        /// </summary>
        private void SaveThemePreference()
        {
            try
            {
                WorkshopSuite.Properties.Settings.Default.IsDarkTheme = _isDarkTheme;
                WorkshopSuite.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to save theme preference: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds an alert from the payload's customerName and vehicle fields, falling back to "New
        /// intake" and an empty vehicle. It then starts a dashboard reload so counters include the
        /// new intake.
        /// </summary>
        private void HandleNewIntakeEvent(JsonElement payload)
        {
            var customer = GetString(payload, "customerName", "New intake");
            var vehicle = GetString(payload, "vehicle", string.Empty);
            AddRealtimeAlert("New Intake", $"{customer} • {vehicle}", icon: "📝", accent: "#F59E0B");
            _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// The alert title includes the new status, for example status "Ready" gives "Work Order
        /// Ready". Then the dashboard reloads.
        /// </summary>
        private void HandleWorkOrderStatusEvent(JsonElement payload)
        {
            var newStatus = GetString(payload, "status", "Updated");
            var workOrderNumber = GetString(payload, "workOrderNumber", "WO");
            AddRealtimeAlert("Work Order " + newStatus, $"{workOrderNumber} for {GetString(payload, "customerName", "customer")}", icon: "🔧", accent: "#3B82F6");
            _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Does not reload the dashboard. It adds or updates the preview in place, updates the
        /// badge and Notification Center, then raises an alert.
        /// </summary>
        private void HandleNotificationEvent(JsonElement payload)
        {
            var preview = BuildNotificationPreview(payload);
            PushNotificationPreview(preview);
            AddRealtimeAlert("New Notification", $"{preview.CustomerName} awaiting outreach.", icon: "🔔", accent: "#f97316");
        }

        /// <summary>
        /// Raises an alert, starts a reload and removes the matching preview at once, so the user
        /// sees the change before the reload replaces the list. The Notification Center, if open,
        /// is told to reload too.
        /// </summary>
        private void HandleNotificationStatusEvent(JsonElement payload)
        {
            var status = GetString(payload, "status", "Updated");
            var workOrderNumber = GetString(payload, "workOrderNumber", "WO");
            AddRealtimeAlert("Notification " + status, $"{workOrderNumber} confirmed.", icon: "✅", accent: "#10B981");
            _ = LoadDashboardDataAsync();

            // A missing id becomes "0", which parses, so the lookup runs for id 0. A non-numeric
            // id fails to parse and nothing is removed.
            if (int.TryParse(GetString(payload, "notificationId", "0"), out var notificationId))
            {
                var toRemove = NotificationFeed.FirstOrDefault(n => n.NotificationId == notificationId);
                if (toRemove != null)
                {
                    NotificationFeed.Remove(toRemove);
                    UpdateNotificationBadge(NotificationFeed.Count);
                }
            }

            // The reload task is not awaited; null-conditional means nothing happens when the
            // center is closed.
            _notificationCenterWindow?.LoadNotificationsAsync();
        }

        /// <summary>
        /// Inserts a feed entry at the top with the current local time. Defaults give the lightning
        /// icon and the standard accent.
        /// </summary>
        private void AddDashboardEvent(string title, string details, string icon = "⚡", string accent = "#F59E0B")
        {
            EventFeedItems.Insert(0, new DashboardEventViewModel
            {
                Title = title,
                Details = details,
                Icon = icon,
                AccentColor = accent,
                Timestamp = DateTime.Now
            });

            // Passes 12 to the TrimToLimit extension for the feed.
            EventFeedItems.TrimToLimit(12);
        }

        /// <summary>
        /// Each realtime alert goes to both the general feed and the unread list, then refreshes
        /// the unread badge and plays a sound.
        /// </summary>
        private void AddRealtimeAlert(string title, string details, string icon = "🔔", string accent = "#3B82F6")
        {
            AddDashboardEvent(title, details, icon, accent);

            UnreadAlerts.Insert(0, new DashboardEventViewModel
            {
                Title = title,
                Details = details,
                Icon = icon,
                AccentColor = accent,
                Timestamp = DateTime.Now
            });
            UnreadAlerts.TrimToLimit(8);
            // Must run after the insert so the badge count includes the new alert.
            UpdateRealtimeAlertVisibility();
            TryPlayAlertSound();
        }

        /// <summary>
        /// Shows the unread count and hides the alerts border when the count is zero. It returns
        /// early if either element is missing.
        /// </summary>
        private void UpdateRealtimeAlertVisibility()
        {
            if (RealtimeAlertsBorder == null || RealtimeAlertsCountText == null)
            {
                return;
            }

            RealtimeAlertsCountText.Text = UnreadAlerts.Count.ToString();
            RealtimeAlertsBorder.Visibility = UnreadAlerts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Sound failures are swallowed; an alert never fails because audio is unavailable.
        /// </summary>
        private static void TryPlayAlertSound()
        {
            try
            {
                SystemSounds.Exclamation.Play();
            }
            catch
            {
                // Ignore notification sound failures; dashboard should still work.
            }
        }

        /// <summary>
        /// Clears only the unread list; entries in the event feed stay.
        /// </summary>
        private void AcknowledgeRealtimeAlerts_Click(object sender, RoutedEventArgs e)
        {
            UnreadAlerts.Clear();
            UpdateRealtimeAlertVisibility();
        }

        /// <summary>
        /// Removes the session keys for user id, name and role, opens a new login window and closes
        /// this one, so OnClosed stops timers and disposes services. The login window is shown
        /// before Close, so an application window stays open during the switch.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Removing a key that is not present does nothing; the catch covers any other
                // failure.
                Application.Current.Properties.Remove("CurrentUserId");
                Application.Current.Properties.Remove("CurrentUserName");
                Application.Current.Properties.Remove("CurrentUserRole");
            }
            catch
            {
            }

            // Created fresh each time; the next login must set the session properties again.
            var login = new LoginWindow();
            login.Show();
            Close();
        }

        /// <summary>
        /// Local job board: the 8 newest active orders, optionally one status, projected to summary
        /// rows in the query. It uses the caller's context. The rule matches ApplyGlobalSearchAsync
        /// but applies no text search.
        /// </summary>
        private void LoadActiveJobs(WorkshopDbContext context)
        {
            var query = context.WorkOrders
                .AsNoTracking()
                .Include(w => w.Customer)
                .Include(w => w.Vehicle)
                .Where(w => w.Status != WorkOrderStatus.Completed && w.Status != WorkOrderStatus.Cancelled);

            // The filter's current value is read when the query runs, so the latest
            // JobFilterButton_Click selection applies.
            if (_jobBoardStatusFilter.HasValue)
            {
                query = query.Where(w => w.Status == _jobBoardStatusFilter.Value);
            }

            // The projection is done by EF Core in the query, so only the selected columns come
            // back.
            var activeJobs = query
                .OrderByDescending(w => w.CreatedDate)
                .Take(8)
                .Select(w => new WorkOrderSummaryViewModel
                {
                    WorkOrderId = w.WorkOrderId,
                    WorkOrderNumber = w.WorkOrderNumber,
                    VehicleInfo = $"{w.Vehicle.Year} {w.Vehicle.Make} {w.Vehicle.Model}",
                    CustomerName = w.Customer.FullName,
                    Status = w.Status.ToString(),
                    CreatedDate = w.CreatedDate
                })
                .ToList();

            ActiveWorkOrders.Clear();
            foreach (var item in activeJobs)
            {
                ActiveWorkOrders.Add(item);
            }
        }

        /// <summary>
        /// Takes the five oldest pending notifications, so the longest-waiting ones appear first,
        /// and replaces the preview list with them. The badge counts only these rows, so on this
        /// path it never exceeds 5.
        /// </summary>
        private void LoadNotificationPreviews(WorkshopDbContext context)
        {
            var previews = context.CustomerNotifications
                .AsNoTracking()
                .Include(n => n.Customer)
                .Include(n => n.WorkOrder)
                .ThenInclude(w => w.Vehicle)
                .Where(n => n.Status == NotificationStatus.Pending)
                .OrderBy(n => n.CreatedAt)
                .Take(5)
                .Select(n => new NotificationPreviewViewModel
                {
                    NotificationId = n.NotificationId,
                    CustomerName = n.Customer.FullName,
                    WorkOrderNumber = n.WorkOrder != null ? n.WorkOrder.WorkOrderNumber : "WO",
                    Message = n.Message,
                    PhoneNumber = n.PhoneNumber ?? "N/A",
                    CreatedAt = n.CreatedAt
                })
                .ToList();

            // Replaced wholesale, so previews pushed by realtime events since the last load are
            // discarded unless they are still pending in the database.
            NotificationFeed.Clear();
            foreach (var item in previews)
            {
                NotificationFeed.Add(item);
            }

            UpdateNotificationBadge(previews.Count);
        }

        /// <summary>
        /// Takes up to five parts, lowest stock first, that are at or below their own minimum or at
        /// or below 5 units. With none, a single "Inventory healthy" card is shown. Otherwise each
        /// part gets a severity-coloured card.
        /// </summary>
        private void LoadInventoryAlerts(WorkshopDbContext context)
        {
            // A part with a minimum of 0 but 3 on hand still qualifies, because of the fixed
            // threshold of 5.
            var critical = context.InventoryParts
                .AsNoTracking()
                .Where(p => p.QuantityOnHand <= p.MinimumStockLevel || p.QuantityOnHand <= 5)
                .OrderBy(p => p.QuantityOnHand)
                .Take(5)
                .ToList();

            InventoryAlerts.Clear();

            // The healthy placeholder keeps the panel from rendering empty.
            if (!critical.Any())
            {
                InventoryAlerts.Add(new InventoryAlertViewModel
                {
                    Title = "Inventory healthy",
                    Detail = "All tracked parts are above their minimum levels.",
                    Icon = "✔",
                    Severity = "ok",
                    Background = SolidColorBrushFromHex("#DCFCE7"),
                    Border = SolidColorBrushFromHex("#34D399"),
                    Foreground = SolidColorBrushFromHex("#065F46")
                });

                return;
            }

            foreach (var part in critical)
            {
                // Severity: 0 or less is critical; at or below half the minimum (at least 1) is
                // warning; anything else is low. With minimum 10: quantity 0 is critical, 4 is
                // warning, 7 is low. With minimum 0 and quantity 3 the limit is 1, so the part is
                // low.
                var severity = part.QuantityOnHand <= 0 ? "critical" :
                    part.QuantityOnHand <= Math.Max(1, part.MinimumStockLevel / 2) ? "warning" : "low";

                var alert = new InventoryAlertViewModel
                {
                    Title = severity == "critical" ? "Out of Stock" : "Low Stock",
                    Detail = $"{part.PartName} ({part.QuantityOnHand} left • min {part.MinimumStockLevel})",
                    Icon = severity == "critical" ? "!" : "⚠",
                    Severity = severity
                };

                // Each severity gets its own background, border and text colours. "low" takes the
                // default branch.
                switch (severity)
                {
                    case "critical":
                        alert.Background = SolidColorBrushFromHex("#FEE2E2");
                        alert.Border = SolidColorBrushFromHex("#FCA5A5");
                        alert.Foreground = SolidColorBrushFromHex("#991B1B");
                        break;
                    case "warning":
                        alert.Background = SolidColorBrushFromHex("#FEF3C7");
                        alert.Border = SolidColorBrushFromHex("#FDE68A");
                        alert.Foreground = SolidColorBrushFromHex("#92400E");
                        break;
                    default:
                        alert.Background = SolidColorBrushFromHex("#DBEAFE");
                        alert.Border = SolidColorBrushFromHex("#93C5FD");
                        alert.Foreground = SolidColorBrushFromHex("#1E3A8A");
                        break;
                }

                InventoryAlerts.Add(alert);
            }
        }

        /// <summary>
        /// Upserts a preview by NotificationId. It updates an existing entry's fields in place, or
        /// inserts a new one at the top and passes 5 to TrimToLimit. It then refreshes the badge
        /// and forwards the preview to an open Notification Center.
        /// </summary>
        private void PushNotificationPreview(NotificationPreviewViewModel preview)
        {
            // Payloads without an id arrive as id 0, so they all match the same existing entry and
            // update it.
            var existing = NotificationFeed.FirstOrDefault(n => n.NotificationId == preview.NotificationId);
            if (existing != null)
            {
                existing.Message = preview.Message;
                existing.CustomerName = preview.CustomerName;
                existing.WorkOrderNumber = preview.WorkOrderNumber;
                existing.PhoneNumber = preview.PhoneNumber;
                existing.CreatedAt = preview.CreatedAt;
            }
            else
            {
                // New previews go to the top, unlike the reload path, which orders oldest first.
                NotificationFeed.Insert(0, preview);
                NotificationFeed.TrimToLimit(5);
            }

            // Uses the list count, so the badge shows the number of previews held here.
            UpdateNotificationBadge(NotificationFeed.Count);
            _notificationCenterWindow?.AddOrUpdateNotification(preview);
        }

        /// <summary>
        /// The button's Tag must hold a boxed int work-order id; anything else is ignored.
        /// </summary>
        private async void MarkInProgress_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int workOrderId)
            {
                await UpdateWorkOrderStatusAsync(workOrderId, WorkOrderStatus.InProgress, false);
            }
        }

        private async void MarkReadyNotify_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is int workOrderId)
            {
                await UpdateWorkOrderStatusAsync(workOrderId, WorkOrderStatus.Ready, queueSms: true);
            }
        }

        /// <summary>
        /// Changes a work order's status from a dashboard action and can queue a "vehicle ready"
        /// notification. Cloud mode delegates the whole change to the API. Locally it loads the
        /// order and writes a status-history row, plus a pending notification when asked, then
        /// saves once. The dashboard is refreshed after each successful update, and every error
        /// ends in a message box.
        /// </summary>
        private async Task UpdateWorkOrderStatusAsync(int workOrderId, WorkOrderStatus newStatus, bool queueSms)
        {
            try
            {
                // In cloud mode the API records history and queues the message; the reload is
                // awaited before the confirmation is shown.
                if (IsCloudApiMode())
                {
                    // 0 is sent when no user id is stored in the session.
                    var cloudStaffId = GetCurrentStaffId() ?? 0;
                    await _tenantApiClient.UpdateWorkOrderStatusAsync(workOrderId, newStatus.ToString(), cloudStaffId, queueSms);
                    await LoadDashboardDataAsync();

                    if (queueSms)
                    {
                        MessageBox.Show(
                            "Customer notification has been queued. Open the Notification Center to send the SMS.",
                            "Notification Ready",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }

                    return;
                }

                // Customer and Vehicle are loaded with the order because the notification text and
                // contact details need them.
                using var context = new WorkshopDbContext();
                var workOrder = await context.WorkOrders
                    .Include(w => w.Customer)
                    .Include(w => w.Vehicle)
                    .FirstOrDefaultAsync(w => w.WorkOrderId == workOrderId);

                // A stale button for a deleted order ends here with a warning and no changes.
                if (workOrder == null)
                {
                    MessageBox.Show("Work order could not be found.", "Missing Work Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var oldStatus = workOrder.Status;

                // The same status with no notification is a no-op. With queueSms true it
                // continues: marking an order Ready that is already Ready still queues another
                // notification and writes a history row whose old and new status are the same.
                if (oldStatus == newStatus && queueSms == false)
                {
                    MessageBox.Show($"Work order {workOrder.WorkOrderNumber} is already {newStatus}.", "No Changes", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The change is only in memory until SaveChangesAsync, together with the history
                // and notification rows.
                workOrder.Status = newStatus;

                // Fallback attribution when no user is in the session: first active staff member
                // who can log in, then any staff member, then 1. FirstOrDefault yields 0 when
                // nothing matches, which triggers the next fallback.
                var defaultStaffId = context.Staff
                    .Where(s => s.CanLogin && s.IsActive)
                    .Select(s => s.StaffId)
                    .FirstOrDefault();

                if (defaultStaffId == 0)
                {
                    defaultStaffId = context.Staff.Select(s => s.StaffId).FirstOrDefault();
                }

                if (defaultStaffId == 0)
                {
                    defaultStaffId = 1;
                }

                // Every saved change writes a history row with local time, the acting staff id and
                // a fixed note.
                context.WorkOrderStatusHistory.Add(new WorkOrderStatusHistory
                {
                    WorkOrderId = workOrderId,
                    OldStatus = oldStatus,
                    NewStatus = newStatus,
                    ChangedAt = DateTime.Now,
                    ChangedByStaffId = GetCurrentStaffId() ?? defaultStaffId,
                    Notes = "Dashboard quick action"
                });

                // Builds the pickup message with "Year Make Model", or the word "vehicle" when
                // none is linked. It copies the customer's phone and email onto the pending
                // notification.
                if (queueSms)
                {
                    var vehicleDescription = workOrder.Vehicle != null
                        ? $"{workOrder.Vehicle.Year} {workOrder.Vehicle.Make} {workOrder.Vehicle.Model}"
                        : "vehicle";

                    var message = $"Good news! Your {vehicleDescription} is ready for pickup. Work Order: {workOrder.WorkOrderNumber}";

                    context.CustomerNotifications.Add(new CustomerNotification
                    {
                        WorkOrderId = workOrderId,
                        CustomerId = workOrder.CustomerId,
                        NotificationType = NotificationType.VehicleReady,
                        Status = NotificationStatus.Pending,
                        Message = message,
                        PhoneNumber = workOrder.Customer.PhoneNumber,
                        Email = workOrder.Customer.Email
                    });
                }

                // One SaveChangesAsync call writes the status change, the history row and any
                // notification together.
                await context.SaveChangesAsync();
                _ = LoadDashboardDataAsync();

                if (queueSms)
                {
                    MessageBox.Show(
                        "Customer notification has been queued. Open the Notification Center to send the SMS.",
                        "Notification Ready",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to update work order: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the count on both the sidebar and top badges, capped as text at "99+": 100 gives
        /// "99+" and 7 gives "7". Both badges hide at zero.
        /// </summary>
        private void UpdateNotificationBadge(int count)
        {
            // The cap affects only the text; visibility still uses the real count.
            var badgeValue = count > 99 ? "99+" : count.ToString();

            NotificationBadgeText.Text = badgeValue;
            NotificationBadgeContainer.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (TopNotificationBadgeText != null)
            {
                TopNotificationBadgeText.Text = badgeValue;
            }

            if (TopNotificationBadgeContainer != null)
            {
                TopNotificationBadgeContainer.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Single switch between local database and tenant API used throughout this window.
        /// </summary>
        private static bool IsCloudApiMode()
        {
            return CloudModeHelper.IsCloudApiMode();
        }

        /// <summary>
        /// Returns the logged-in staff id from session properties, but only when it is a positive
        /// int. A missing key, another type, or 0 or less gives null. Exceptions are swallowed and
        /// also give null.
        /// </summary>
        private static int? GetCurrentStaffId()
        {
            try
            {
                if (Application.Current.Properties.Contains("CurrentUserId") &&
                    Application.Current.Properties["CurrentUserId"] is int value &&
                    value > 0)
                {
                    return value;
                }
            }
            catch
            {
                // Ignore and fall back to null.
            }

            return null;
        }

        /// <summary>
        /// Cloud counterpart of the local dashboard load. It applies the server's figures with the
        /// same formatting and thresholds, then replaces the job board, notification previews and
        /// inventory alerts with the server's lists. No 8 or 5 item cap and no job-board status
        /// filter are applied here, so the server's list sizes decide what is shown.
        /// </summary>
        private void ApplyDashboardSummary(DashboardSummaryDto summary)
        {
            var now = DateTime.Now;

            TodaysCheckinsText.Text = summary.TodaysCheckins.ToString();
            CheckinsChangeText.Text = FormatDailyDelta(summary.TodaysCheckins - summary.YesterdayCheckins);
            // Same comparison as the local path: last week's total divided by 7, then the
            // percentage change for today.
            if (summary.LastSevenDaysCount > 0)
            {
                var dailyAverage = summary.LastSevenDaysCount / 7d;
                var comparison = dailyAverage == 0
                    ? summary.TodaysCheckins > 0 ? 100 : 0
                    : ((summary.TodaysCheckins - dailyAverage) / dailyAverage) * 100;
                CheckinsComparisonText.Text = $"{FormatPercent(comparison)} vs 7-day avg";
            }
            else
            {
                CheckinsComparisonText.Text = summary.TodaysCheckins > 0 ? "Busier than last week" : "No intakes in the past week";
            }

            PendingCheckinsText.Text = summary.PendingCheckins.ToString();
            OpenNotificationsText.Text = summary.OpenNotifications.ToString();
            ActiveCustomersText.Text = summary.ActiveCustomers.ToString();
            TotalCustomersText.Text = $"{summary.ActiveCustomers} active customers";
            if (CurrentDateText != null)
            {
                CurrentDateText.Text = now.ToString("f");
            }

            ActiveWorkOrdersText.Text = summary.ActiveWorkOrders.ToString();
            TodayAppointmentsText.Text = $"{summary.TodayCompletedCount} completed today";
            PendingApprovalsText.Text = summary.PendingApprovals.ToString();

            if (PendingApprovalsBannerTitleText != null)
            {
                PendingApprovalsBannerTitleText.Text = summary.PendingApprovals == 1
                    ? "1 Pending Customer Approval"
                    : $"{summary.PendingApprovals} Pending Customer Approvals";
            }

            OutstandingAmountText.Text = summary.OutstandingAmount.ToString("C");
            OutstandingInvoicesText.Text = summary.OutstandingInvoices == 1
                ? "1 unpaid invoice"
                : $"{summary.OutstandingInvoices} unpaid invoices";

            if (summary.TotalActiveTechs > 0)
            {
                var utilization = (int)((double)summary.TechsWithActiveWork / summary.TotalActiveTechs * 100);
                TechUtilizationText.Text = $"{utilization}%";
                TechUtilizationDetails.Text = $"{summary.TechsWithActiveWork} of {summary.TotalActiveTechs} techs active";

                var maxBarWidth = 280.0;
                TechUtilizationBar.Width = maxBarWidth * utilization / 100;
            }
            else
            {
                TechUtilizationText.Text = "0%";
                TechUtilizationDetails.Text = "No technicians available";
                TechUtilizationBar.Width = 0;
            }

            // The job board is rebuilt from the server's rows, with vehicle and status text used
            // as supplied.
            ActiveWorkOrders.Clear();
            foreach (var item in summary.JobBoard)
            {
                ActiveWorkOrders.Add(new WorkOrderSummaryViewModel
                {
                    WorkOrderId = item.WorkOrderId,
                    WorkOrderNumber = item.WorkOrderNumber,
                    VehicleInfo = item.Vehicle,
                    CustomerName = item.CustomerName,
                    Status = item.Status,
                    CreatedDate = item.CreatedDate
                });
            }

            // The badge below counts whatever the server returned, so it can exceed 5 here.
            NotificationFeed.Clear();
            foreach (var item in summary.Notifications)
            {
                NotificationFeed.Add(new NotificationPreviewViewModel
                {
                    NotificationId = item.NotificationId,
                    CustomerName = item.CustomerName,
                    WorkOrderNumber = item.WorkOrderNumber,
                    Message = item.Message,
                    PhoneNumber = item.PhoneNumber,
                    CreatedAt = item.CreatedAt
                });
            }

            UpdateNotificationBadge(NotificationFeed.Count);

            // Same healthy placeholder and severity rules as LoadInventoryAlerts, applied to
            // server-supplied quantities and minimums.
            InventoryAlerts.Clear();
            if (summary.InventoryAlerts.Count == 0)
            {
                InventoryAlerts.Add(new InventoryAlertViewModel
                {
                    Title = "Inventory healthy",
                    Detail = "All tracked parts are above their minimum levels.",
                    Icon = "✔",
                    Severity = "ok",
                    Background = SolidColorBrushFromHex("#DCFCE7"),
                    Border = SolidColorBrushFromHex("#34D399"),
                    Foreground = SolidColorBrushFromHex("#065F46")
                });
            }
            else
            {
                foreach (var entry in summary.InventoryAlerts)
                {
                    // Same thresholds as the local path: 0 or less is critical, at or below max(1,
                    // minimum / 2) is warning, otherwise low.
                    var severity = entry.QuantityOnHand <= 0 ? "critical" :
                        entry.QuantityOnHand <= Math.Max(1, entry.MinimumStockLevel / 2) ? "warning" : "low";

                    var alert = new InventoryAlertViewModel
                    {
                        Title = severity == "critical" ? "Out of Stock" : "Low Stock",
                        Detail = $"{entry.PartName} ({entry.QuantityOnHand} left • min {entry.MinimumStockLevel})",
                        Icon = severity == "critical" ? "!" : "⚠",
                        Severity = severity
                    };

                    switch (severity)
                    {
                        case "critical":
                            alert.Background = SolidColorBrushFromHex("#FEE2E2");
                            alert.Border = SolidColorBrushFromHex("#FCA5A5");
                            alert.Foreground = SolidColorBrushFromHex("#991B1B");
                            break;
                        case "warning":
                            alert.Background = SolidColorBrushFromHex("#FEF3C7");
                            alert.Border = SolidColorBrushFromHex("#FDE68A");
                            alert.Foreground = SolidColorBrushFromHex("#92400E");
                            break;
                        default:
                            alert.Background = SolidColorBrushFromHex("#DBEAFE");
                            alert.Border = SolidColorBrushFromHex("#93C5FD");
                            alert.Foreground = SolidColorBrushFromHex("#1E3A8A");
                            break;
                    }

                    InventoryAlerts.Add(alert);
                }
            }
        }

        /// <summary>
        /// Reads a property from a realtime payload as text. Strings are returned as is, integers
        /// as their digits, other numbers as raw JSON text, and booleans as "true" or "false".
        /// Null, objects, arrays, a missing property or a non-object payload give the fallback. For
        /// example 42 gives "42" and 3.5 gives "3.5".
        /// </summary>
        private static string GetString(JsonElement element, string propertyName, string fallback = "")
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value))
            {
                // TryGetInt64 fails for fractional or out-of-range numbers, which then keep their
                // raw JSON spelling.
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString() ?? fallback,
                    JsonValueKind.Number => value.TryGetInt64(out var intValue) ? intValue.ToString() : value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => fallback
                };
            }

            return fallback;
        }

        /// <summary>
        /// Parses a string property as a date with DateTime.TryParse and the current culture; a
        /// value with a UTC offset is converted to local time. Anything missing, non-string or
        /// unparsable gives DateTime.Now.
        /// </summary>
        private static DateTime GetDate(JsonElement element, string propertyName)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(propertyName, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                DateTime.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Maps a notification payload to a preview with fallbacks for each field. A missing or
        /// non-numeric id becomes 0, and a missing or bad createdAt becomes the current time.
        /// </summary>
        private NotificationPreviewViewModel BuildNotificationPreview(JsonElement payload)
        {
            // The parse result is ignored; on failure the out variable is 0, which becomes the
            // preview's id.
            int.TryParse(GetString(payload, "notificationId", ""), out var notificationId);
            return new NotificationPreviewViewModel
            {
                NotificationId = notificationId,
                CustomerName = GetString(payload, "customerName", "Customer"),
                WorkOrderNumber = GetString(payload, "workOrderNumber", "WO"),
                Message = GetString(payload, "message", "Message pending"),
                PhoneNumber = GetString(payload, "phoneNumber", "N/A"),
                CreatedAt = GetDate(payload, "createdAt")
            };
        }

        /// <summary>
        /// Formats the day-over-day change in intakes: 3 gives "+3 vs yesterday", -2 gives "-2 vs
        /// yesterday" and 0 gives "No change vs yesterday".
        /// </summary>
        private static string FormatDailyDelta(int delta)
        {
            if (delta == 0)
            {
                return "No change vs yesterday";
            }

            // Only positive values need an explicit sign; negative numbers already print with a
            // minus.
            var sign = delta > 0 ? "+" : string.Empty;
            return $"{sign}{delta} vs yesterday";
        }

        /// <summary>
        /// Formats a percentage with at most one decimal and a plus sign for gains. For example 50
        /// gives "+50%", -33.333 gives "-33.3%" and 0 gives "0%". NaN and infinity are shown as 0%.
        /// </summary>
        private static string FormatPercent(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                value = 0;
            }

            var sign = value > 0 ? "+" : string.Empty;
            // The "0.#" format drops a trailing ".0", so whole numbers print without decimals.
            return $"{sign}{value:0.#}%";
        }

        /// <summary>
        /// Converts a "#RRGGBB" string to a brush with WPF's BrushConverter. A null conversion
        /// result falls back to a transparent brush.
        /// </summary>
        private static SolidColorBrush SolidColorBrushFromHex(string hex)
        {
            return (SolidColorBrush?)new BrushConverter().ConvertFromString(hex) ?? Brushes.Transparent;
        }
    }
}
