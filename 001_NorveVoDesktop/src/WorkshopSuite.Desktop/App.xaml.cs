/*
 * Holds the application's startup and shutdown logic. Startup runs in a fixed order: first it
 * makes sure a tenant configuration file exists, asking for verification if it does not. It then
 * prepares storage sync, initializes the local database, launches two helper processes and starts
 * the status monitoring. Only after that does it open the login window. The class fields keep the
 * started processes and timers so that OnExit can stop them, and it flushes pending storage writes
 * before the process ends. Helper processes and monitoring that fail to start are skipped quietly,
 * so the app can run without them.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WorkshopSuite.Services;
using WorkshopSuite.ViewModels;
using WorkshopSuite.Views;
using NorveVo.Core.Data;

namespace WorkshopSuite
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Both fields stay null when the matching build output is missing or the start throws, and
        /// the Stop methods rely on that null check.
        /// </summary>
        private System.Diagnostics.Process? _webServerProcess;
        private System.Diagnostics.Process? _tenantApiProcess;
        /// <summary>
        /// The monitor and its timer are created only in cloud API mode, so they can be null at
        /// exit.
        /// </summary>
        private TenantStatusMonitor? _statusMonitor;
        private DispatcherTimer? _statusCheckTimer;
        private DispatcherTimer? _cloudSyncTimer;
        /// <summary>
        /// Holds whatever WorkshopDbContext.Initialize returned during startup, so later code can
        /// read it after the context has been disposed.
        /// </summary>
        internal static bool DatabaseSeededOnStartup { get; private set; }

        /// <summary>
        /// Because this method is async void, an exception that escapes the try block would not
        /// reach the caller; the catch below is the only safety net for the await steps.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Check for existing tenant configuration
            var originalShutdownMode = ShutdownMode;
            var didShowVerificationWindow = false;

            // The configuration lives under the user's roaming application-data folder, and the
            // folder is created first so that the verification dialog has somewhere to write the
            // file.
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveVo");
            Directory.CreateDirectory(appDataDir);
            var configPath = Path.Combine(appDataDir, "tenant-config.json");

            var config = TenantStorageConfigStore.Load(configPath);

            // If no config exists, show verification window
            if (config == null)
            {
                // Temporarily allow app to stay open while showing dialog
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                didShowVerificationWindow = true;

                // The dialog is the only window at this point. The shutdown mode was switched to
                // OnExplicitShutdown above so that closing the dialog does not end the application
                // before the login window exists.
                var verificationWindow = new TenantVerificationWindow();
                var result = verificationWindow.ShowDialog();

                // A null result (window closed) and a false result both count as a refusal.
                if (result != true)
                {
                    // User closed window without verification, exit app
                    Shutdown();
                    return;
                }

                // Verify config was created during dialog
                config = TenantStorageConfigStore.Load(configPath);
                // The dialog reporting success is not enough on its own; the file is loaded again,
                // and startup stops if it still cannot be read.
                if (config == null)
                {
                    MessageBox.Show(
                        "Tenant configuration could not be loaded.\n\nPlease restart the application and try again.",
                        "Configuration Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    // Shutdown is called explicitly, so it works even though the shutdown mode was
                    // left at OnExplicitShutdown on this path.
                    Shutdown();
                    return;
                }

                // Restore original shutdown mode
                ShutdownMode = originalShutdownMode;
            }
            
            try
            {
                // The message box is modal, so none of the work below starts until the user
                // presses OK.
                MessageBox.Show("Signing you in...\n\nWe're connecting to your tenant, synchronizing storage, and starting the secure services that power NorveVo.", "Preparing NorveVo", MessageBoxButton.OK, MessageBoxImage.Information);

                // This has to finish before StartCloudSyncTimer, which reads CurrentConfiguration
                // and IsCloudStorageEnabled from the initialized service.
                await TenantStorageSyncService.Instance.InitializeAsync();
                StartCloudSyncTimer();

                // Seed the database if needed
                using (var context = new WorkshopDbContext())
                {
                    // The context is disposed right away; only the returned flag outlives it.
                    DatabaseSeededOnStartup = context.Initialize();
                }
                
                // Start the intake web server
                StartWebServer();
                
                // Start the tenant API server
                StartTenantApi();
                
                // Start tenant status monitoring
                StartTenantStatusMonitoring();
                
                // Show the login window
                LoginWindow loginWindow = new LoginWindow();
                // Setting MainWindow here makes the login window the application's main window
                // until it hands over to the real main window.
                MainWindow = loginWindow;
                loginWindow.Show();
            }
            catch (Exception ex)
            {
                // Shutdown raises Exit, so OnExit still stops any services and timers that had
                // already started before the failure.
                MessageBox.Show($"Error during startup: {ex.Message}\n\n{ex.StackTrace}");
                Shutdown();
            }
        }

        /// <summary>
        /// Children and timers are stopped first so that nothing queues new work while the final
        /// flush runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            StopWebServer();
            StopTenantApi();
            StopTenantStatusMonitoring();
            StopCloudSyncTimer();
            // OnExit cannot await, so the flush blocks here; without it, changes still waiting for
            // sync could be lost when the process ends.
            TenantStorageSyncService.Instance.FlushAsync().GetAwaiter().GetResult();
            base.OnExit(e);
        }

        private void StartWebServer()
        {
            try
            {
                // Get the project root directory
                var currentDir = AppDomain.CurrentDomain.BaseDirectory;
                // The build output of the sibling web project is found by going four directory
                // levels up from the running executable's folder and then into its Debug net8.0
                // output.
                var projectRoot = Path.Combine(currentDir, "..", "..", "..", "..");
                var webProjectPath = Path.Combine(projectRoot, "WorkshopSuite.IntakeWeb", "bin", "Debug", "net8.0");
                var webExePath = Path.Combine(webProjectPath, "WorkshopSuite.IntakeWeb.dll");

                // If the DLL is not there, nothing is started and _webServerProcess stays null.
                if (System.IO.File.Exists(webExePath))
                {
                    _webServerProcess = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "dotnet",
                            Arguments = webExePath,
                            WorkingDirectory = webProjectPath,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            // Nothing reads the output: a redirected pipe would fill up and block the server
                            RedirectStandardOutput = false,
                            RedirectStandardError = false
                        }
                    };
                    _webServerProcess.Start();
                }
            }
            catch
            {
                // If web server fails to start, continue without it
                // The app should still work without the kiosk
            }
        }

        private void StopWebServer()
        {
            try
            {
                // A process that has already exited is neither killed nor disposed.
                if (_webServerProcess != null && !_webServerProcess.HasExited)
                {
                    _webServerProcess.Kill();
                    _webServerProcess.Dispose();
                }
            }
            catch
            {
                // Silently fail on shutdown
            }
        }

        /// <summary>
        /// Follows the same path layout and launch steps as StartWebServer, but for the tenant API
        /// project.
        /// </summary>
        private void StartTenantApi()
        {
            try
            {
                var currentDir = AppDomain.CurrentDomain.BaseDirectory;
                var projectRoot = Path.Combine(currentDir, "..", "..", "..", "..");
                var tenantApiPath = Path.Combine(projectRoot, "NorveVo.TenantApi", "bin", "Debug", "net8.0");
                var apiExePath = Path.Combine(tenantApiPath, "NorveVo.TenantApi.dll");

                if (File.Exists(apiExePath))
                {
                    _tenantApiProcess = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "dotnet",
                            Arguments = apiExePath,
                            WorkingDirectory = tenantApiPath,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            // Nothing reads the output: a redirected pipe would fill up and block the server
                            RedirectStandardOutput = false,
                            RedirectStandardError = false
                        }
                    };
                    _tenantApiProcess.Start();
                }
            }
            catch
            {
                // If API server fails to start, continue without it
            }
        }

        private void StopTenantApi()
        {
            try
            {
                if (_tenantApiProcess != null && !_tenantApiProcess.HasExited)
                {
                    _tenantApiProcess.Kill();
                    _tenantApiProcess.Dispose();
                }
            }
            catch
            {
                // Silently fail on shutdown
            }
        }

        /// <summary>
        /// Checks the tenant status every 60 seconds and also queues one check on the dispatcher
        /// right away, so a suspended tenant is caught at startup without waiting a full interval.
        /// </summary>
        private void StartTenantStatusMonitoring()
        {
            try
            {
                // Don't monitor if running in embedded mode
                if (!CloudModeHelper.IsCloudApiMode())
                    return;

                _statusMonitor = new TenantStatusMonitor();
                _statusCheckTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(60)
                };
                _statusCheckTimer.Tick += async (s, e) => await CheckTenantStatusAsync();
                // The timer starts before the first check is queued; either one can be the first
                // to trigger the suspension dialog.
                _statusCheckTimer.Start();

                // Check immediately on startup
                _ = Dispatcher.InvokeAsync(new Func<Task>(async () => await CheckTenantStatusAsync()));
            }
            catch (Exception)
            {
                // Silently fail - don't prevent app startup
            }
        }

        private void StopTenantStatusMonitoring()
        {
            try
            {
                _statusCheckTimer?.Stop();
                _statusMonitor?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Syncs every 60 seconds only when cloud storage is enabled and API storage is not in use.
        /// For example, enabled with UseApiStorage false starts the timer, and enabled with a null
        /// configuration also starts it, since the null-conditional comparison gives false.
        /// </summary>
        private void StartCloudSyncTimer()
        {
            var cfg = TenantStorageSyncService.Instance.CurrentConfiguration;
            if (!TenantStorageSyncService.Instance.IsCloudStorageEnabled || cfg?.UseApiStorage == true)
                return;

            _cloudSyncTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            _cloudSyncTimer.Tick += async (s, e) => await TenantStorageSyncService.Instance.SyncWithCloudAsync();
            _cloudSyncTimer.Start();
        }

        private void StopCloudSyncTimer()
        {
            try
            {
                _cloudSyncTimer?.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Returns quietly when the mode has changed, the monitor is gone or no snapshot comes
        /// back; a missing snapshot counts as no information, not as a suspension.
        /// </summary>
        private async Task CheckTenantStatusAsync()
        {
            try
            {
                if (!CloudModeHelper.IsCloudApiMode())
                    return;

                if (_statusMonitor == null)
                    return;

                var snapshot = await _statusMonitor.CheckAsync(CancellationToken.None);
                
                if (snapshot == null)
                    return;

                // If tenant is not active, suspend access
                if (!snapshot.IsActive || snapshot.Status == "Suspended")
                {
                    // The timer is stopped first so that later ticks cannot open a second
                    // suspension window while this one is showing.
                    _statusCheckTimer?.Stop();
                    
                    Dispatcher.Invoke(new Action(() =>
                    {
                        var suspendedWindow = new TenantSuspendedWindow();
                        suspendedWindow.ShowDialog();
                        // Shutdown runs only after the user closes the modal suspension window.
                        Shutdown();
                    }));
                }
            }
            catch (Exception)
            {
                // Silently fail - don't interrupt user's work
            }
        }
    }

}
