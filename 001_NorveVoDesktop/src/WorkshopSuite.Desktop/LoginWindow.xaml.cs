/*
 * Runs the login window. Before it signs anyone in, it applies the saved theme and requires the
 * terms checkbox to be ticked. A login goes one of two ways: in cloud API mode the credentials are
 * checked by the tenant API client, and otherwise they are checked against the Staff table of the
 * local database. In the local path, an account with no password hash takes the typed password as
 * its first password, but only until an owner or manager with a password exists. Both paths store
 * the signed-in user's id, name and role in Application.Current.Properties, then open MainWindow
 * and close this window. The window also shows legal texts, toggles password visibility and
 * switches the light or dark resources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WorkshopSuite.Helpers;
using WorkshopSuite.Models;
using WorkshopSuite.Properties;
using WorkshopSuite.Services;
using WorkshopSuite.Views;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// The client belongs to this window and is disposed in OnClosed, so it cannot be reused
        /// after the window closes.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new();

        public LoginWindow()
        {
            InitializeComponent();
            
            // Apply saved theme on startup
            try
            {
                // Any failure while reading the saved setting falls back to the light theme.
                bool isDarkTheme = Settings.Default.IsDarkTheme;
                ApplyTheme(isDarkTheme);
            }
            catch
            {
                ApplyTheme(false);
            }

            // Focus the username box on load
            Loaded += (_, __) =>
            {
                // Focus is set on Loaded because controls cannot take keyboard focus before the
                // window is shown.
                UsernameBox.Focus();
                Keyboard.Focus(UsernameBox);
            };
        }

        protected override void OnClosed(EventArgs e)
        {
            _tenantApiClient.Dispose();
            base.OnClosed(e);
        }

        private void TermsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // A tick that is null or false disables the button, and the Enter key handlers check
            // IsEnabled too, so the terms gate applies to the keyboard as well.
            LoginButton.IsEnabled = TermsCheckBox.IsChecked == true;
        }

        private void OpenTerms_Click(object sender, MouseButtonEventArgs e)
        {
            ShowLegalFromFile("Terms & Conditions", "TermsAndConditions.txt");
        }

        private void OpenPrivacyPolicy_Click(object sender, MouseButtonEventArgs e)
        {
            ShowLegalFromFile("Privacy Policy", "PrivacyPolicy.txt");
        }

        /// <summary>
        /// Loads legal text from a UTF-8 file under /Legal, filtering out symbols like ✅ and •.
        /// </summary>
        private void ShowLegalFromFile(string title, string fileName)
        {
            try
            {
                // The Legal folder is looked up next to the executable, not relative to the
                // current working directory.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var legalFolder = System.IO.Path.Combine(baseDir, "Legal");
                var fullPath = System.IO.Path.Combine(legalFolder, fileName);

                string raw;
                if (System.IO.File.Exists(fullPath))
                {
                    raw = System.IO.File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
                }
                else
                {
                    // A missing file does not raise an error; the same dialog shows a note with
                    // the expected path instead.
                    raw =
                        $"{title} text file could not be found." + Environment.NewLine + Environment.NewLine +
                        $"Expected at:{Environment.NewLine}{fullPath}";
                }

                // The text is always filtered through CleanLegalText, so the fallback note is
                // filtered too.
                var cleaned = CleanLegalText(raw);
                var window = new WorkshopSuite.Views.LegalTextWindow(title, cleaned)
                {
                    Owner = this
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Unable to open {title}:{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                    "Legal",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Please contact the shop owner or system administrator to reset your access.\n\n" +
                "For security reasons, passwords are not shown on screen.",
                "Password Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// The username is trimmed but the password is not. In cloud API mode both checks happen
        /// remotely; otherwise the local Staff table is used.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var username = UsernameBox.Text?.Trim();
            // The password is taken from whichever box is visible, since the show-password toggle
            // hides the other one.
            var password = (ShowPasswordToggle?.IsChecked ?? false) ? PasswordTextBox.Text : PasswordBox.Password;

            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show("Enter a username.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CloudModeHelper.IsCloudApiMode())
            {
                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Enter a password.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                LoginButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;

                // The login is cancelled after 45 seconds, and the cancellation arrives at the
                // general catch below.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(45));

                try
                {
                    var result = await _tenantApiClient.LoginStaffAsync(username, password, cts.Token);
                    // On success this closes the window, and the finally block then only resets
                    // the cursor and button state.
                    ApplyLoginResult(result);
                }
                catch (TenantApiException ex)
                {
                    MessageBox.Show(ex.Message, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Error during login:{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                        "Login Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    // The button is not simply re-enabled; it goes back to following the terms
                    // checkbox.
                    LoginButton.IsEnabled = TermsCheckBox.IsChecked == true;
                }

                return;
            }

            try
            {
                // The context is disposed after each login attempt, including the first-password
                // save below.
                using var context = new WorkshopDbContext();

                // Load all staff that can log in and check username in C# (avoids DateOnly SQL translation issues)
                var staffMatch = context.Staff
                    .Where(s => s.CanLogin && s.IsActive)
                    .AsEnumerable()
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Username) &&
                                         s.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

                // An unknown, inactive or non-login user is rejected before the password is
                // checked, so an empty password for such a name still gets the credentials
                // message.
                if (staffMatch is null)
                {
                    MessageBox.Show("Invalid credentials or access not granted.", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Enter a password.", "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Sets a first password. For example, in a database where no active login-capable
                // owner or manager has a hash yet, the first such user to sign in has the typed
                // password hashed and saved and is let in. Once any owner or manager has a hash,
                // accounts without one are refused.
                if (string.IsNullOrEmpty(staffMatch.PasswordHash))
                {
                    // Only until an owner or manager can sign in; from then on they set passwords in Staff Management
                    if (context.Staff.Any(s => s.IsActive && s.CanLogin && (s.Role == StaffRole.Owner || s.Role == StaffRole.Manager) && !string.IsNullOrEmpty(s.PasswordHash)))
                    {
                        // From here on, a password can only be set from Staff Management.
                        MessageBox.Show("No password is set for this account. Ask an owner or manager to set one in Staff Management.", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    try
                    {
                        // The password is saved before the user properties are set, so a failed
                        // save ends the attempt without signing in.
                        staffMatch.PasswordHash = PasswordHelper.HashPassword(password);
                        context.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Unable to save password:{Environment.NewLine}{Environment.NewLine}{ex.Message}", "Login Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else if (!PasswordHelper.VerifyPassword(password, staffMatch.PasswordHash))
                {
                    // The same message is used for a wrong password as for an unknown user.
                    MessageBox.Show("Invalid username or password.", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The local path stores the role as the enum's name, while ApplyLoginResult stores
                // the role string from the API, so readers of CurrentUserRole get text in both
                // cases.
                Application.Current.Properties["CurrentUserId"] = staffMatch.StaffId;
                Application.Current.Properties["CurrentUserName"] = staffMatch.FullName;
                Application.Current.Properties["CurrentUserRole"] = staffMatch.Role.ToString();

                var main = new MainWindow
                {
                    WindowState = WindowState.Normal
                };
                main.Show();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during login:{Environment.NewLine}{Environment.NewLine}{ex.Message}", "Login Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Finishes a cloud login the same way the local path does: it stores the three user
        /// properties, shows MainWindow and closes this window.
        /// </summary>
        private void ApplyLoginResult(StaffLoginResult result)
        {
            Application.Current.Properties["CurrentUserId"] = result.StaffId;
            Application.Current.Properties["CurrentUserName"] = result.FullName;
            Application.Current.Properties["CurrentUserRole"] = result.Role;

            var main = new MainWindow
            {
                WindowState = WindowState.Normal
            };
            main.Show();
            Close();
        }

        private void UsernameBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Calling the click handler directly runs the same validation and the same async login
            // as clicking the button.
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
                LoginButton_Click(LoginButton, new RoutedEventArgs());
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
                LoginButton_Click(LoginButton, new RoutedEventArgs());
        }

        private void ShowPasswordToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Show typed password in plain text
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordTextBox.Visibility = Visibility.Visible;
            PasswordTextBox.Focus();
            // The caret goes to the end so that typing carries on after the revealed password.
            PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
        }

        private void ShowPasswordToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Hide typed password and switch back to masked box
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            // Copying the text back keeps PasswordBox.Password, which is read when the toggle is
            // off, equal to what was typed in plain view.
            PasswordBox.Focus();
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var subject = Uri.EscapeDataString("NorveVo Support Request");
                var uri = $"mailto:support@workshop-help.example?subject={subject}";
                // The mail link opens through the shell; if no handler is registered the call
                // throws and the fallback message is shown.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show(
                    "Please contact your system administrator or support representative for assistance.",
                    "Contact Support",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Copies either the Dark-prefixed or Light-prefixed brushes into the six generic keys, at
        /// both the application level and this window's level. Window resources win lookups inside
        /// this window, and the application-level copies are what other windows resolve. The window
        /// background is also set directly from the chosen AppBackground brush.
        /// </summary>
        private void ApplyTheme(bool isDarkTheme)
        {
            if (isDarkTheme)
            {
                // Update both application resources and window resources
                Application.Current.Resources["AppBackground"] = Application.Current.Resources["DarkAppBackground"];
                Application.Current.Resources["CardBackground"] = Application.Current.Resources["DarkCardBackground"];
                Application.Current.Resources["PrimaryText"] = Application.Current.Resources["DarkPrimaryText"];
                Application.Current.Resources["SecondaryText"] = Application.Current.Resources["DarkSecondaryText"];
                Application.Current.Resources["BorderColor"] = Application.Current.Resources["DarkBorderColor"];
                Application.Current.Resources["HoverBackground"] = Application.Current.Resources["DarkHoverBackground"];
                
                // Also update window-level resources
                Resources["AppBackground"] = Application.Current.Resources["DarkAppBackground"];
                Resources["CardBackground"] = Application.Current.Resources["DarkCardBackground"];
                Resources["PrimaryText"] = Application.Current.Resources["DarkPrimaryText"];
                Resources["SecondaryText"] = Application.Current.Resources["DarkSecondaryText"];
                Resources["BorderColor"] = Application.Current.Resources["DarkBorderColor"];
                Resources["HoverBackground"] = Application.Current.Resources["DarkHoverBackground"];
                
                // Set window background directly
                this.Background = (System.Windows.Media.Brush)Application.Current.Resources["DarkAppBackground"];
            }
            else
            {
                // Update both application resources and window resources
                Application.Current.Resources["AppBackground"] = Application.Current.Resources["LightAppBackground"];
                Application.Current.Resources["CardBackground"] = Application.Current.Resources["LightCardBackground"];
                Application.Current.Resources["PrimaryText"] = Application.Current.Resources["LightPrimaryText"];
                Application.Current.Resources["SecondaryText"] = Application.Current.Resources["LightSecondaryText"];
                Application.Current.Resources["BorderColor"] = Application.Current.Resources["LightBorderColor"];
                Application.Current.Resources["HoverBackground"] = Application.Current.Resources["LightHoverBackground"];
                
                // Also update window-level resources
                Resources["AppBackground"] = Application.Current.Resources["LightAppBackground"];
                Resources["CardBackground"] = Application.Current.Resources["LightCardBackground"];
                Resources["PrimaryText"] = Application.Current.Resources["LightPrimaryText"];
                Resources["SecondaryText"] = Application.Current.Resources["LightSecondaryText"];
                Resources["BorderColor"] = Application.Current.Resources["LightBorderColor"];
                Resources["HoverBackground"] = Application.Current.Resources["LightHoverBackground"];
                
                // Set window background directly
                this.Background = (System.Windows.Media.Brush)Application.Current.Resources["LightAppBackground"];
            }
        }

        /// <summary>
        /// Keeps only CR, LF, tab and characters 32 to 126, and drops everything else, accented
        /// letters included. For example, "Café • ok" becomes "Caf  ok": the é and the bullet are
        /// removed, and both spaces stay. Null or empty input gives an empty string.
        /// </summary>
        private static string CleanLegalText(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                // Keep ASCII printable characters plus basic whitespace (spaces, tabs, newlines)
                if (ch == '\r' || ch == '\n' || ch == '\t' || (ch >= 32 && ch <= 126))
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }
    }

}
