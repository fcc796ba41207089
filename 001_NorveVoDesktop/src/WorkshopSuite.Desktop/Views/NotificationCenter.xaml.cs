/*
 * Lists pending customer notifications in a grid and lets staff send, edit or cancel them. Each
 * call talks either to the tenant API client or to a local HTTP API, depending on a mode check
 * made at that call. Every operation reads and writes the one observable collection bound to the
 * grid, and the badge and status text are refreshed from it after changes. The list is filled when
 * the window loads and on Refresh, while AddOrUpdateNotification merges single items passed in
 * from outside. Both HTTP clients live as long as the window and are disposed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WorkshopSuite.Services;
using WorkshopSuite.ViewModels;

namespace WorkshopSuite.Views
{
    public partial class NotificationCenter : Window
    {
        /// <summary>
        /// Relative paths such as "notification/pending" resolve against this base address, and its
        /// trailing slash keeps the "api/" segment in each resolved URL.
        /// </summary>
        private readonly HttpClient _httpClient = new() { BaseAddress = new Uri("http://localhost:5050/api/") };
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();

        /// <summary>
        /// This is the single source of rows for the grid: handlers add, remove and edit items
        /// here, and the grid follows because the constructor binds it as ItemsSource.
        /// </summary>
        private readonly ObservableCollection<NotificationItemViewModel> _notifications =
            new ObservableCollection<NotificationItemViewModel>();

        public NotificationCenter()
        {
            InitializeComponent();
            NotificationsGrid.ItemsSource = _notifications;
            // Loading starts once the window is shown; the lambda needs no try/catch because
            // LoadNotificationsAsync catches its own failures and reports them in the status text.
            Loaded += async (_, _) => await LoadNotificationsAsync();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Both clients are owned by this window and disposed here, so no load, send or cancel
            // may run after the window has closed.
            _tenantApiClient.Dispose();
            _httpClient.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Rebuilds the list from scratch: it clears it, fetches pending items from the backend
        /// chosen by the mode check, maps each into a view model, then sets the badge and a count
        /// message. Any exception ends in a status message, and the grid stays empty because Clear
        /// already ran.
        /// </summary>
        public async Task LoadNotificationsAsync()
        {
            try
            {
                SetStatus("Loading pending notifications...");
                _notifications.Clear();

                if (IsCloudApiMode())
                {
                    // Use TenantApiClient to fetch pending notifications
                    var cloudNotifications = await _tenantApiClient.GetPendingNotificationsAsync();
                    foreach (var notification in cloudNotifications)
                    {
                        // Cloud items carry no email or type here, so Email is set empty and every
                        // row is labelled SMS.
                        _notifications.Add(new NotificationItemViewModel
                        {
                            NotificationId = notification.NotificationId,
                            CustomerName = notification.CustomerName,
                            WorkOrderNumber = notification.WorkOrderNumber,
                            Message = notification.Message,
                            PhoneNumber = notification.PhoneNumber,
                            Email = string.Empty,
                            NotificationType = "SMS",
                            CreatedAt = notification.CreatedAt
                        });
                    }
                }
                else
                {
                    // Local mode using HttpClient
                    var notifications = await _httpClient.GetFromJsonAsync<JsonElement>("notification/pending");

                    // A reply that is not a JSON array adds nothing, so the status then reports 0
                    // notifications rather than an error.
                    if (notifications.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in notifications.EnumerateArray())
                        {
                            // Each field goes through the tolerant Extract helpers, so a missing
                            // or mistyped property yields "", 0 or the current time instead of
                            // throwing. For example, a notificationId sent as the string "17"
                            // still becomes 17.
                            var notification = new NotificationItemViewModel
                            {
                                NotificationId = ExtractInt(item, "notificationId"),
                                CustomerName = ExtractString(item, "customerName"),
                                WorkOrderNumber = ExtractString(item, "workOrderNumber"),
                                Message = ExtractString(item, "message"),
                                PhoneNumber = ExtractString(item, "phoneNumber"),
                                Email = ExtractString(item, "email"),
                                NotificationType = ExtractString(item, "notificationType"),
                                CreatedAt = ExtractDate(item, "createdAt")
                            };

                            _notifications.Add(notification);
                        }
                    }
                }

                UpdateBadge();
                SetStatus($"{_notifications.Count} notification(s) ready to send.");
            }
            catch (Exception ex)
            {
                SetStatus("Failed to load notifications: " + ex.Message);
            }
        }

        /// <summary>
        /// Inserts a new notification or updates an existing one with the same id.
        /// </summary>
        public void AddOrUpdateNotification(NotificationPreviewViewModel preview)
        {
            // The whole merge runs on the UI thread through a synchronous Invoke, so callers on
            // other threads can use this method while the collection and grid are touched only
            // from the dispatcher.
            Dispatcher.Invoke(() =>
            {
                // Matching is by NotificationId only. A preview whose id equals an existing row's
                // updates that row in place, which keeps its position, its type and its email.
                var existing = _notifications.FirstOrDefault(n => n.NotificationId == preview.NotificationId);

                if (existing != null)
                {
                    existing.Message = preview.Message;
                    existing.CustomerName = preview.CustomerName;
                    existing.WorkOrderNumber = preview.WorkOrderNumber;
                    existing.PhoneNumber = preview.PhoneNumber;
                    existing.CreatedAt = preview.CreatedAt;
                    // Changing properties of an item does not change the collection, so the grid
                    // is told to re-read its rows to show the new values.
                    NotificationsGrid.Items.Refresh();
                }
                else
                {
                    // New items are inserted at index 0, so the most recently passed-in
                    // notification appears at the top.
                    _notifications.Insert(0, new NotificationItemViewModel
                    {
                        NotificationId = preview.NotificationId,
                        CustomerName = preview.CustomerName,
                        WorkOrderNumber = preview.WorkOrderNumber,
                        Message = preview.Message,
                        PhoneNumber = preview.PhoneNumber,
                        CreatedAt = preview.CreatedAt,
                        NotificationType = "SMS"
                    });

                    _notifications.TrimToLimit(25);
                }

                UpdateBadge();
            });
        }

        private void UpdateBadge()
        {
            PendingBadge.Text = _notifications.Count.ToString();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadNotificationsAsync();
        }

        /// <summary>
        /// Sends the selected notification. The item is removed from the list only after the
        /// backend call succeeds, so a failed send leaves it in place for another try.
        /// </summary>
        private async void SendSelected_Click(object sender, RoutedEventArgs e)
        {
            if (NotificationsGrid.SelectedItem is not NotificationItemViewModel selected)
            {
                SetStatus("Select a notification to send.");
                return;
            }

            var currentStaffId = GetCurrentStaffId();
            // Unlike cancelling, sending stops here when no logged-in staff id can be found.
            if (currentStaffId == null)
            {
                SetStatus("Unable to determine current staff user. Please log in again.");
                return;
            }

            try
            {
                // In cloud mode a call that returns without throwing counts as success, and
                // failures surface through the catch below.
                if (IsCloudApiMode())
                {
                    // Use TenantApiClient to send notification
                    await _tenantApiClient.SendNotificationAsync(
                        selected.NotificationId, 
                        currentStaffId.Value);

                    _notifications.Remove(selected);
                    UpdateBadge();
                    SetStatus("Notification sent successfully.");
                }
                else
                {
                    // Local mode using HttpClient
                    var response = await _httpClient.PostAsJsonAsync("notification/send", new
                    {
                        notificationId = selected.NotificationId,
                        staffId = currentStaffId.Value
                    });

                    // In local mode the HTTP status decides: a non-success code is shown in the
                    // status text and the item stays in the list.
                    if (response.IsSuccessStatusCode)
                    {
                        _notifications.Remove(selected);
                        UpdateBadge();
                        SetStatus("Notification sent successfully.");
                    }
                    else
                    {
                        SetStatus($"Failed to send notification ({response.StatusCode}).");
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("SMS send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the editor text as the selected notification's message. The row in the grid is
        /// changed only after the backend call succeeds.
        /// </summary>
        private async void SaveMessage_Click(object sender, RoutedEventArgs e)
        {
            if (NotificationsGrid.SelectedItem is not NotificationItemViewModel selected)
            {
                SetStatus("Select a notification to update.");
                return;
            }

            // Trimming first means an editor holding only spaces is rejected as empty, and the
            // stored message has no leading or trailing whitespace.
            var message = MessageEditor.Text?.Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                SetStatus("Message cannot be empty.");
                return;
            }

            try
            {
                if (IsCloudApiMode())
                {
                    // Use TenantApiClient to update notification message
                    await _tenantApiClient.UpdateNotificationMessageAsync(
                        selected.NotificationId, 
                        message);

                    selected.Message = message;
                    NotificationsGrid.Items.Refresh();
                    SetStatus("Message updated.");
                }
                else
                {
                    // Local mode using HttpClient
                    var response = await _httpClient.PutAsJsonAsync($"notification/{selected.NotificationId}/message", new
                    {
                        message
                    });

                    if (response.IsSuccessStatusCode)
                    {
                        selected.Message = message;
                        NotificationsGrid.Items.Refresh();
                        SetStatus("Message updated.");
                    }
                    else
                    {
                        SetStatus($"Failed to update message ({response.StatusCode}).");
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("Update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the editor in step with the selection: it shows the chosen row's message and
        /// clears when nothing is selected, so Save edits the row the user sees.
        /// </summary>
        private void NotificationsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NotificationsGrid.SelectedItem is NotificationItemViewModel vm)
            {
                MessageEditor.Text = vm.Message;
            }
            else
            {
                MessageEditor.Text = string.Empty;
            }
        }

        /// <summary>
        /// Asks for confirmation, then cancels the selected notification and removes it from the
        /// list only when the backend call succeeds.
        /// </summary>
        private async void CancelSelected_Click(object sender, RoutedEventArgs e)
        {
            if (NotificationsGrid.SelectedItem is not NotificationItemViewModel selected)
            {
                SetStatus("Select a notification to cancel.");
                return;
            }

            // Confirm cancellation
            var result = MessageBox.Show(
                "Are you sure you want to cancel this notification? It will be removed from the pending queue.",
                "Cancel Notification",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                if (IsCloudApiMode())
                {
                    // Sending refuses to run without a staff id, but cancelling passes 1 whenever
                    // GetCurrentStaffId returns null.
                    await _tenantApiClient.CancelNotificationAsync(
                        selected.NotificationId, 
                        GetCurrentStaffId() ?? 1);

                    _notifications.Remove(selected);
                    UpdateBadge();
                    SetStatus("Notification cancelled.");
                }
                else
                {
                    // Local mode using HttpClient
                    var response = await _httpClient.PostAsJsonAsync("notification/cancel", new
                    {
                        notificationId = selected.NotificationId,
                        staffId = GetCurrentStaffId() ?? 1
                    });

                    if (response.IsSuccessStatusCode)
                    {
                        _notifications.Remove(selected);
                        UpdateBadge();
                        SetStatus("Notification cancelled.");
                    }
                    else
                    {
                        SetStatus($"Failed to cancel notification ({response.StatusCode}).");
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus("Cancel failed: " + ex.Message);
            }
        }

        private void SetStatus(string message)
        {
            StatusText.Text = message;
        }

        /// <summary>
        /// Reads the logged-in user's id from the application-wide properties, and only a boxed int
        /// greater than zero counts. A missing key, 0, a negative value or another type such as a
        /// long or a string all give null. Any exception, for instance when there is no current
        /// Application, is swallowed and also gives null.
        /// </summary>
        private int? GetCurrentStaffId()
        {
            try
            {
                if (Application.Current.Properties.Contains("CurrentUserId"))
                {
                    var value = Application.Current.Properties["CurrentUserId"];
                    if (value is int id && id > 0)
                    {
                        return id;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Turns a property into text whatever its JSON type. Strings come back as-is and whole
        /// numbers within int64 range as digits (42 → "42"). Other numbers keep their raw JSON
        /// (4.50 → "4.50"), and booleans become "true" or "false". Null, arrays, objects or a
        /// missing property give the fallback.
        /// </summary>
        private static string ExtractString(JsonElement element, string propertyName, string fallback = "")
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value))
            {
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString() ?? fallback,
                    JsonValueKind.Number => value.TryGetInt64(out var num) ? num.ToString() : value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => fallback
                };
            }

            return fallback;
        }

        /// <summary>
        /// Returns the property as an int from either a JSON number or a numeric string. Anything
        /// else gives 0, including 3.7, a value outside int range or a missing property.
        /// </summary>
        private static int ExtractInt(JsonElement element, string propertyName)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value))
            {
                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                {
                    return number;
                }

                if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
                {
                    return parsed;
                }
            }

            return 0;
        }

        /// <summary>
        /// Accepts a date string, parsed with the current culture, or a number read as Unix
        /// milliseconds. For example, 1500 gives 1.5 seconds after the epoch, as UTC clock time
        /// with unspecified kind. If neither applies, the current local time is used, so an undated
        /// item looks freshly created.
        /// </summary>
        private static DateTime ExtractDate(JsonElement element, string propertyName)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value))
            {
                if (value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var result))
                {
                    return result;
                }

                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var epoch))
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(epoch).DateTime;
                }
            }

            return DateTime.Now;
        }

        /// <summary>
        /// The mode is re-read on every call, so the backend used can differ between loading the
        /// list and acting on one of its items.
        /// </summary>
        private static bool IsCloudApiMode()
        {
            return CloudModeHelper.IsCloudApiMode();
        }
    }
}
