/*
 * Wraps a tenant's HTTP API for the desktop client. Each public call gets a bearer token from
 * EnsureTokenAsync, sends through SendWithFallbackAsync, and deserializes JSON with the shared
 * SerializerOptions. EnsureTokenAsync logs in with the tenant slug and onboarding code that
 * LoadTenantAuthAsync reads from the local database or a JSON config file. SendWithFallbackAsync
 * tries the primary base address first and then an optional fallback. The unfiltered first pages
 * of the dashboard, customers, work orders, inventory, invoices and staff, plus company settings,
 * are kept in a static cache under tenant-prefixed keys. Stale list entries are returned at once
 * while a single background refresh per list type updates them.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WorkshopSuite.Models;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Services;

/// <summary>
/// Each instance owns its own HttpClient and its own cached access token. The cache store and the
/// refresh-in-flight flags are static, so every instance in the process shares them. Dispose the
/// instance to release the client.
/// </summary>
public sealed class TenantApiClient : IDisposable
{
    /// <summary>
    /// Each flag is 0 when idle and 1 while a background refresh of that list is running.
    /// Interlocked.Exchange sets and clears them, so only one refresh per list type runs at a time,
    /// across all instances.
    /// </summary>
    private static int _dashboardRefreshInFlight;
    private static int _customersRefreshInFlight;
    private static int _workOrdersRefreshInFlight;
    private static int _inventoryRefreshInFlight;
    private static int _invoicesRefreshInFlight;
    private static int _staffRefreshInFlight;

    /// <summary>
    /// Web defaults give camelCase property names. Case-insensitive matching also accepts replies
    /// in other casings. The string enum converter writes and reads enum values by name rather than
    /// by number.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// The cache is reached through a static reference, so entries written by one instance are
    /// visible to every other instance. Keys always start with the tenant part produced by
    /// BuildCacheKeyAsync.
    /// </summary>
    private static readonly ApiResponseCacheStore CacheStore = ApiResponseCacheStore.Instance;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds the primary base address and, at most, one different fallback. Each entry ends in a
    /// slash, so relative paths such as "api/staff" are appended below the base path instead of
    /// replacing its last segment.
    /// </summary>
    private readonly IReadOnlyList<Uri> _baseUris;
    private readonly TenantRegistrySettings _settings;
    /// <summary>
    /// The maximum age of a cache entry that is still served without a refresh. It comes from
    /// configured seconds, so a setting of 0 makes an entry fresh only if its timestamp is not
    /// earlier than the current time.
    /// </summary>
    private readonly TimeSpan _apiCacheTtl;

    /// <summary>
    /// The last token issued by tenant-code login and its expiry. Both start empty or at MinValue,
    /// so the first EnsureTokenAsync call always logs in.
    /// </summary>
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiresAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Reads the registry settings once. It derives the base address list and cache lifetime from
    /// them before creating the client, because the client's BaseAddress and timeout depend on
    /// those values.
    /// </summary>
    public TenantApiClient()
    {
        _settings = TenantRegistrySettings.LoadFromConfiguration();
        _baseUris = BuildBaseUris(_settings);
        _apiCacheTtl = TimeSpan.FromSeconds(_settings.ApiCacheTtlSeconds);

        var handler = new HttpClientHandler();
        // The timeout applies to each attempt separately. SendWithFallbackAsync treats a timeout
        // as a connection failure and moves on to the next base address.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = _baseUris[0],
            Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds)
        };
    }

    /// <summary>
    /// Loads the intakes for one day. If the dated endpoint fails, it falls back to the
    /// pending-intakes endpoint. It throws only when both fail, and the message then carries both
    /// error texts.
    /// </summary>
    public async Task<IReadOnlyList<IntakeSummaryDto>> GetTodaysIntakesAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        // The date is sent as year-month-day, for example "2024-03-07" for the seventh of March.
        // Only the date part of the DateTime is used.
        var todayPath = $"api/intake/today?date={WebUtility.UrlEncode(date.ToString("yyyy-MM-dd"))}";
        using var response = await SendWithFallbackAsync(HttpMethod.Get, todayPath, token, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var todayError = await SafeReadErrorAsync(response, cancellationToken);
            // The first response is disposed explicitly before the second request is sent, so its
            // connection is released early. The using declaration disposing it again at the end of
            // the method has no further effect.
            response.Dispose();
            using var fallbackResponse = await SendWithFallbackAsync(HttpMethod.Get, "api/intake/pending", token, cancellationToken);
            if (fallbackResponse.IsSuccessStatusCode)
            {
                var content = await fallbackResponse.Content.ReadAsStringAsync(cancellationToken);
                return JsonSerializer.Deserialize<List<IntakeSummaryDto>>(content, SerializerOptions) ?? [];
            }

            var pendingError = await SafeReadErrorAsync(fallbackResponse, cancellationToken);
            // The message joins both failures, for example "today=404 Not Found; pending=503
            // Service Unavailable" when neither response had a body.
            throw new InvalidOperationException($"Failed to load intakes. today={todayError}; pending={pendingError}");
        }

        var todayContent = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<IntakeSummaryDto>>(todayContent, SerializerOptions) ?? [];
    }

    /// <summary>
    /// Returns the photo metadata list for one intake. A non-success status throws
    /// HttpRequestException through EnsureSuccessStatusCode, and a JSON null body yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<IntakePhotoDto>> GetIntakePhotosAsync(int intakeId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/intake/{intakeId}/photos", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<IntakePhotoDto>>(content, SerializerOptions) ?? [];
    }

    /// <summary>
    /// Fetches one photo as raw bytes without any JSON handling. The whole body is buffered in
    /// memory before it is returned.
    /// </summary>
    public async Task<byte[]> GetIntakePhotoBytesAsync(int intakeId, int photoId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/intake/{intakeId}/photos/{photoId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Serves the dashboard summary stale-while-refreshing. A fresh entry is returned as is. A
    /// stale entry is returned at once while a background refresh starts. Only a missing entry
    /// makes the caller wait for the network.
    /// </summary>
    public async Task<DashboardSummaryDto> GetDashboardSummaryAsync(CancellationToken cancellationToken = default)
    {
        var cacheKey = await BuildCacheKeyAsync("dashboard:summary", cancellationToken);
        if (CacheStore.TryGet(cacheKey, out DashboardSummaryDto cached, out var updatedAt))
        {
            // The null-coalescing guards against a stored null value. A cached null then becomes
            // an empty summary rather than a null return.
            if (IsCacheFresh(updatedAt)) return cached ?? new DashboardSummaryDto();
            TryRefreshDashboardInBackground(cacheKey);
            return cached ?? new DashboardSummaryDto();
        }

        return await RefreshDashboardSummaryAsync(cacheKey, cancellationToken);
    }

    /// <summary>
    /// Unlike the list caches, company settings are never refreshed in the background. A stale or
    /// missing entry is always fetched synchronously and written back.
    /// </summary>
    public async Task<CompanySettingsDto> GetCompanySettingsAsync(CancellationToken cancellationToken = default)
    {
        var cacheKey = await BuildCacheKeyAsync("company:settings", cancellationToken);
        if (CacheStore.TryGet(cacheKey, out CompanySettingsDto cached, out var updatedAt) && IsCacheFresh(updatedAt))
            return cached ?? new CompanySettingsDto();

        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/company", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<CompanySettingsDto>(content, SerializerOptions) ?? new CompanySettingsDto();
        CacheStore.Set(cacheKey, result);
        return result;
    }

    /// <summary>
    /// Sends the settings with PUT. After success it stores the request object itself in the cache,
    /// so reads within the TTL return exactly what was sent rather than what the server echoes
    /// back.
    /// </summary>
    public async Task UpdateCompanySettingsAsync(CompanySettingsDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, "api/company", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var cacheKey = await BuildCacheKeyAsync("company:settings", cancellationToken);
        // The cache key is built only after the request succeeded. A failed update throws at
        // EnsureSuccessStatusCode and leaves the cached settings untouched.
        CacheStore.Set(cacheKey, request);
    }

    /// <summary>
    /// Only a call with both search and status blank uses the cache. Any filter sends a direct,
    /// uncached request.
    /// </summary>
    public async Task<IReadOnlyList<WorkOrderSummaryDto>> SearchWorkOrdersAsync(string? search = null, string? status = null, int count = 50, CancellationToken cancellationToken = default)
    {
        var isDefaultQuery = string.IsNullOrWhiteSpace(search) && string.IsNullOrWhiteSpace(status);
        if (isDefaultQuery)
        {
            // The count is part of the key, so count 50 and count 20 are cached separately, for
            // example "shop:workorders:page1:50" and "shop:workorders:page1:20".
            var cacheKey = await BuildCacheKeyAsync($"workorders:page1:{count}", cancellationToken);
            if (CacheStore.TryGet(cacheKey, out IReadOnlyList<WorkOrderSummaryDto> cached, out var updatedAt))
            {
                if (IsCacheFresh(updatedAt)) return cached ?? [];
                TryRefreshWorkOrdersInBackground(cacheKey, count);
                return cached ?? [];
            }

            return await RefreshWorkOrdersAsync(cacheKey, count, cancellationToken);
        }

        var token = await EnsureTokenAsync(cancellationToken);
        // The count is always sent. Status and search are appended only when they are non-blank,
        // each URL-encoded so spaces or ampersands in user input cannot split the query.
        var path = $"api/workorders?count={count}";
        if (!string.IsNullOrWhiteSpace(status))
        {
            path += $"&status={WebUtility.UrlEncode(status)}";
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            path += $"&search={WebUtility.UrlEncode(search)}";
        }

        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<WorkOrderSummaryDto>>(content, SerializerOptions) ?? [];
    }

    /// <summary>
    /// The anonymous object is serialized with camelCase names, giving a body with "status",
    /// "staffId" and "queueSms". A null staffId is written as a JSON null rather than left out.
    /// </summary>
    public async Task UpdateWorkOrderStatusAsync(int workOrderId, string status, int? staffId, bool queueSms, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(new
        {
            status,
            staffId,
            queueSms
        }, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/workorders/{workOrderId}/status", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A body of the JSON literal null deserializes to null. That case is turned into an
    /// InvalidOperationException, so callers never receive a null detail object.
    /// </summary>
    public async Task<WorkOrderDetailDto> GetWorkOrderAsync(int workOrderId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/workorders/{workOrderId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<WorkOrderDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Work order response was empty.");
    }

    public async Task<WorkOrderDetailDto> UpdateWorkOrderAsync(int workOrderId, WorkOrderUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/workorders/{workOrderId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<WorkOrderDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Work order response was empty.");
    }

    /// <summary>
    /// Cancelling is a POST to a separate action path, while DeleteWorkOrderAsync uses the HTTP
    /// DELETE verb on the resource. The two calls reach different server operations.
    /// </summary>
    public async Task CancelWorkOrderAsync(int workOrderId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/workorders/{workOrderId}/cancel", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteWorkOrderAsync(int workOrderId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Delete, $"api/workorders/{workOrderId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The pending notifications are always fetched fresh. This list has no cache entry.
    /// </summary>
    public async Task<IReadOnlyList<NotificationPreviewDto>> GetPendingNotificationsAsync(CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/notification/pending", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<NotificationPreviewDto>>(content, SerializerOptions) ?? [];
    }

    /// <summary>
    /// Send and cancel post the same two-field body, {"notificationId", "staffId"}, and differ only
    /// in the endpoint path.
    /// </summary>
    public async Task SendNotificationAsync(int notificationId, int staffId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(new { notificationId, staffId }, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/notification/send", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
    }

    public async Task CancelNotificationAsync(int notificationId, int staffId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(new { notificationId, staffId }, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/notification/cancel", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Replaces the text of one queued notification. The id travels in the path and only the
    /// message is in the body.
    /// </summary>
    public async Task UpdateNotificationMessageAsync(int notificationId, string message, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(new { message }, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/notification/{notificationId}/message", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// This is the only detail call that may return null. A JSON null reply is passed through
    /// instead of being replaced or turned into an exception.
    /// </summary>
    public async Task<DesktopUpdateManifest?> GetLatestDesktopUpdateAsync(string channel, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var path = $"api/desktop-updates/latest?channel={WebUtility.UrlEncode(channel)}";
        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<DesktopUpdateManifest>(content, SerializerOptions);
    }

    /// <summary>
    /// Staff credentials are checked by the server under the tenant token obtained first. The
    /// password is sent in the JSON body of the POST, not in the query string.
    /// </summary>
    public async Task<StaffLoginResult> LoginStaffAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(new
        {
            username,
            password
        }, SerializerOptions);

        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/staff/login", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<StaffLoginResult>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Staff login response was empty.");
    }

    /// <summary>
    /// A non-blank search goes straight to the server with a fixed first page of 100 rows. Only the
    /// unfiltered list goes through the cache.
    /// </summary>
    public async Task<IReadOnlyList<CustomerSummaryDto>> GetCustomersAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(search))
        {
            var token = await EnsureTokenAsync(cancellationToken);
            // The search text is URL-encoded, so input such as "a&b" stays one parameter value.
            var path = $"api/customers?search={WebUtility.UrlEncode(search)}&page=1&pageSize=100";
            using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<List<CustomerSummaryDto>>(content, SerializerOptions) ?? [];
        }

        var cacheKey = await BuildCacheKeyAsync("customers:page1", cancellationToken);
        if (CacheStore.TryGet(cacheKey, out IReadOnlyList<CustomerSummaryDto> cached, out var updatedAt))
        {
            if (IsCacheFresh(updatedAt)) return cached ?? [];
            TryRefreshCustomersInBackground(cacheKey);
            return cached ?? [];
        }

        return await RefreshCustomersAsync(cacheKey, cancellationToken);
    }

    public async Task<CustomerDetailDto> GetCustomerAsync(int customerId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/customers/{customerId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<CustomerDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Customer response was empty.");
    }

    public async Task<CustomerDetailDto> CreateCustomerAsync(CustomerUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/customers", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<CustomerDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Customer response was empty.");
    }

    /// <summary>
    /// Asks the server to merge duplicate customers and returns how many were merged. The
    /// mergedCustomers property of the reply is read if present.
    /// </summary>
    public async Task<int> MergeCustomerDuplicatesAsync(CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/customers/merge-duplicates", token, cancellationToken);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            // Parse errors, a missing property or a non-integer value (GetInt32 throws on those)
            // all end in the catch below. The method then returns 0 instead of failing after the
            // merge itself succeeded.
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.TryGetProperty("mergedCustomers", out var mergeCounter))
            {
                return mergeCounter.GetInt32();
            }
        }
        catch
        {
            // Keep merge operation robust even if response shape changes.
        }

        // Reached when the reply has no mergedCustomers property or could not be read as an
        // integer.
        return 0;
    }

    public async Task<CustomerDetailDto> UpdateCustomerAsync(int customerId, CustomerUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/customers/{customerId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<CustomerDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Customer response was empty.");
    }

    public async Task DeleteCustomerAsync(int customerId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Delete, $"api/customers/{customerId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds the query only from the filters actually given. No filters gives the bare path, one
    /// filter gives "?customerId=7", and both give "?customerId=7&amp;search=...".
    /// </summary>
    public async Task<IReadOnlyList<VehicleSummaryDto>> GetVehiclesAsync(int? customerId = null, string? search = null, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var path = "api/vehicles";
        var query = new List<string>();
        // A customer id of zero or below is treated as no filter, the same as null.
        if (customerId.HasValue && customerId.Value > 0)
        {
            query.Add($"customerId={customerId.Value}");
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add($"search={WebUtility.UrlEncode(search)}");
        }

        // The question mark is added only when at least one parameter exists, so an unfiltered
        // call never ends in a trailing "?".
        if (query.Count > 0)
        {
            path += "?" + string.Join("&", query);
        }

        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<VehicleSummaryDto>>(content, SerializerOptions) ?? [];
    }

    public async Task<VehicleDetailDto> CreateVehicleAsync(VehicleUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/vehicles", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<VehicleDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Vehicle response was empty.");
    }

    public async Task<VehicleDetailDto> UpdateVehicleAsync(int vehicleId, VehicleUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/vehicles/{vehicleId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<VehicleDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Vehicle response was empty.");
    }

    public async Task DeleteVehicleAsync(int vehicleId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Delete, $"api/vehicles/{vehicleId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<ServiceRecordDto>> GetServiceRecordsAsync(int vehicleId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/vehicles/{vehicleId}/services", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<ServiceRecordDto>>(content, SerializerOptions) ?? [];
    }

    public async Task<ServiceRecordDto> CreateServiceRecordAsync(int vehicleId, ServiceRecordUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/vehicles/{vehicleId}/services", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<ServiceRecordDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Service record response was empty.");
    }

    public async Task<ServiceRecordDto> UpdateServiceRecordAsync(int vehicleId, int serviceRecordId, ServiceRecordUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/vehicles/{vehicleId}/services/{serviceRecordId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<ServiceRecordDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Service record response was empty.");
    }

    public async Task DeleteServiceRecordAsync(int vehicleId, int serviceRecordId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Delete, $"api/vehicles/{vehicleId}/services/{serviceRecordId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Works like GetStaffAsync. All three filters blank reads the cached first page; any filter
    /// builds an uncached query from the non-blank ones.
    /// </summary>
    public async Task<IReadOnlyList<InventoryPartSummaryDto>> GetInventoryAsync(string? search = null, string? category = null, string? stock = null, CancellationToken cancellationToken = default)
    {
        var isDefaultQuery = string.IsNullOrWhiteSpace(search) &&
                             string.IsNullOrWhiteSpace(category) &&
                             string.IsNullOrWhiteSpace(stock);
        if (isDefaultQuery)
        {
            // No count is part of this key, because the cached inventory list always comes from
            // the bare "api/inventory" path in RefreshInventoryAsync.
            var cacheKey = await BuildCacheKeyAsync("inventory:page1", cancellationToken);
            if (CacheStore.TryGet(cacheKey, out IReadOnlyList<InventoryPartSummaryDto> cached, out var updatedAt))
            {
                if (IsCacheFresh(updatedAt)) return cached ?? [];
                TryRefreshInventoryInBackground(cacheKey);
                return cached ?? [];
            }

            return await RefreshInventoryAsync(cacheKey, cancellationToken);
        }

        var token = await EnsureTokenAsync(cancellationToken);
        var path = "api/inventory";
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add($"search={WebUtility.UrlEncode(search)}");
        }
        if (!string.IsNullOrWhiteSpace(category))
        {
            query.Add($"category={WebUtility.UrlEncode(category)}");
        }
        if (!string.IsNullOrWhiteSpace(stock))
        {
            query.Add($"stock={WebUtility.UrlEncode(stock)}");
        }

        if (query.Count > 0)
        {
            path += "?" + string.Join("&", query);
        }

        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<InventoryPartSummaryDto>>(content, SerializerOptions) ?? [];
    }

    public async Task<InventoryPartDetailDto> GetInventoryPartAsync(int partId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/inventory/{partId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<InventoryPartDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Inventory part response was empty.");
    }

    public async Task<InventoryPartDetailDto> CreateInventoryPartAsync(InventoryPartUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/inventory", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<InventoryPartDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Inventory part response was empty.");
    }

    public async Task<InventoryPartDetailDto> UpdateInventoryPartAsync(int partId, InventoryPartUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/inventory/{partId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<InventoryPartDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Inventory part response was empty.");
    }

    public async Task DeactivateInventoryPartAsync(int partId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/inventory/{partId}/deactivate", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<StockTransactionDto>> GetStockHistoryAsync(int partId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/inventory/{partId}/history", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<StockTransactionDto>>(content, SerializerOptions) ?? [];
    }

    public async Task AdjustStockAsync(int partId, StockAdjustmentRequest request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/inventory/{partId}/adjust", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Caches every call, since there are no filters here. A stale entry triggers a background
    /// refresh. A miss is fetched inline with the same request RefreshInvoicesAsync sends.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceSummaryDto>> GetInvoicesAsync(int count, CancellationToken cancellationToken = default)
    {
        var cacheKey = await BuildCacheKeyAsync($"invoices:page1:{count}", cancellationToken);
        if (CacheStore.TryGet(cacheKey, out IReadOnlyList<InvoiceSummaryDto> cached, out var updatedAt))
        {
            if (IsCacheFresh(updatedAt)) return cached ?? [];
            TryRefreshInvoicesInBackground(cacheKey, count);
            return cached ?? [];
        }

        // This inline fetch writes the cache itself. The result of the first miss is therefore
        // stored exactly as a background refresh would store it.
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/invoices?count={count}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<List<InvoiceSummaryDto>>(content, SerializerOptions) ?? [];
        CacheStore.Set(cacheKey, result);
        return result;
    }

    public async Task<InvoiceDetailDto> GetInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/invoices/{invoiceId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<InvoiceDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Invoice response was empty.");
    }

    public async Task<InvoiceDetailDto> CreateInvoiceAsync(InvoiceUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/invoices", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<InvoiceDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Invoice response was empty.");
    }

    public async Task<InvoiceDetailDto> UpdateInvoiceAsync(int invoiceId, InvoiceUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/invoices/{invoiceId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<InvoiceDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Invoice response was empty.");
    }

    public async Task RecordInvoicePaymentAsync(int invoiceId, PaymentCreateDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/invoices/{invoiceId}/payments", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
    }

    public async Task ArchiveInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/invoices/{invoiceId}/archive", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A JSON null reply becomes an empty overview object, so callers always get a non-null result.
    /// </summary>
    public async Task<FinancialOverviewDto> GetFinancialOverviewAsync(CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/reports/financial-overview", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<FinancialOverviewDto>(content, SerializerOptions) ?? new FinancialOverviewDto();
    }

    public async Task<IReadOnlyList<RepeatCustomerDto>> GetRepeatCustomersAsync(CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/reports/repeat-customers", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<RepeatCustomerDto>>(content, SerializerOptions) ?? [];
    }

    public async Task<IReadOnlyList<VehicleReportRowDto>> SearchVehicleReportAsync(string term, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var path = $"api/reports/vehicle-search?term={WebUtility.UrlEncode(term)}";
        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<VehicleReportRowDto>>(content, SerializerOptions) ?? [];
    }

    /// <summary>
    /// Both bounds are sent as year-month-day dates, and the grouping word is forwarded as given.
    /// Which values groupBy accepts is decided by the server.
    /// </summary>
    public async Task<IReadOnlyList<FinancialReportRowDto>> GetFinancialReportAsync(DateTime from, DateTime to, string groupBy, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var path = $"api/reports/financial?from={WebUtility.UrlEncode(from.ToString("yyyy-MM-dd"))}&to={WebUtility.UrlEncode(to.ToString("yyyy-MM-dd"))}&groupBy={WebUtility.UrlEncode(groupBy)}";
        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<FinancialReportRowDto>>(content, SerializerOptions) ?? [];
    }

    public async Task<IReadOnlyList<TechnicianReportRowDto>> GetTechnicianReportAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var path = $"api/reports/technicians?from={WebUtility.UrlEncode(from.ToString("yyyy-MM-dd"))}&to={WebUtility.UrlEncode(to.ToString("yyyy-MM-dd"))}";
        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<TechnicianReportRowDto>>(content, SerializerOptions) ?? [];
    }

    public async Task DeleteInvoiceAsync(int invoiceId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Delete, $"api/invoices/{invoiceId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Only the call with search, role and status all blank uses the cached "staff:page1" entry.
    /// Filtered calls always go to the server.
    /// </summary>
    public async Task<IReadOnlyList<StaffSummaryDto>> GetStaffAsync(string? search = null, string? role = null, string? status = null, CancellationToken cancellationToken = default)
    {
        var isDefaultQuery = string.IsNullOrWhiteSpace(search) &&
                             string.IsNullOrWhiteSpace(role) &&
                             string.IsNullOrWhiteSpace(status);
        if (isDefaultQuery)
        {
            var cacheKey = await BuildCacheKeyAsync("staff:page1", cancellationToken);
            if (CacheStore.TryGet(cacheKey, out IReadOnlyList<StaffSummaryDto> cached, out var updatedAt))
            {
                if (IsCacheFresh(updatedAt)) return cached ?? [];
                TryRefreshStaffInBackground(cacheKey);
                return cached ?? [];
            }

            return await RefreshStaffAsync(cacheKey, cancellationToken);
        }

        var token = await EnsureTokenAsync(cancellationToken);
        var path = "api/staff";
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            query.Add($"search={WebUtility.UrlEncode(search)}");
        }
        if (!string.IsNullOrWhiteSpace(role))
        {
            query.Add($"role={WebUtility.UrlEncode(role)}");
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            query.Add($"status={WebUtility.UrlEncode(status)}");
        }

        if (query.Count > 0)
        {
            path += "?" + string.Join("&", query);
        }

        using var response = await SendWithFallbackAsync(HttpMethod.Get, path, token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<List<StaffSummaryDto>>(content, SerializerOptions) ?? [];
    }

    public async Task<StaffDetailDto> GetStaffDetailAsync(int staffId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/staff/{staffId}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<StaffDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Staff response was empty.");
    }

    public async Task<StaffDetailDto> CreateStaffAsync(StaffUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/staff", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<StaffDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Staff response was empty.");
        // The staff cache entries for this tenant are dropped only after the server accepted the
        // change and the reply was read. The next unfiltered GetStaffAsync then has to fetch a new
        // list.
        await InvalidateStaffCacheAsync(cancellationToken);
        return result;
    }

    public async Task<StaffDetailDto> UpdateStaffAsync(int staffId, StaffUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Put, $"api/staff/{staffId}", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<StaffDetailDto>(content, SerializerOptions)
               ?? throw new InvalidOperationException("Staff response was empty.");
        await InvalidateStaffCacheAsync(cancellationToken);
        return result;
    }

    public async Task ActivateStaffAsync(int staffId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/staff/{staffId}/activate", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        await InvalidateStaffCacheAsync(cancellationToken);
    }

    public async Task DeactivateStaffAsync(int staffId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/staff/{staffId}/deactivate", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        await InvalidateStaffCacheAsync(cancellationToken);
    }

    public async Task SetStaffPasswordAsync(int staffId, string newPassword, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        // The new password is wrapped in a SetPasswordRequest body and posted to the staff
        // member's password path. The staff cache is cleared afterwards like after every other
        // staff change.
        var payload = JsonSerializer.Serialize(new SetPasswordRequest { NewPassword = newPassword }, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/staff/{staffId}/password", token, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        await InvalidateStaffCacheAsync(cancellationToken);
    }

    /// <summary>
    /// Asks the server to generate a technician PIN and returns it as a string.
    /// </summary>
    public async Task<string> GenerateTechnicianPinAsync(int staffId, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, $"api/staff/{staffId}/technicianpin", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var payload = JsonSerializer.Deserialize<GenerateTechnicianPinResponse>(content, SerializerOptions);
        // Both a null reply and a blank Pin count as failure, so callers never get an empty PIN.
        if (payload is null || string.IsNullOrWhiteSpace(payload.Pin))
        {
            throw new InvalidOperationException("Technician PIN response was empty.");
        }

        return payload.Pin;
    }

    /// <summary>
    /// Creates a work order and returns only its new id. The full detail object in the reply is
    /// discarded once WorkOrderId is read.
    /// </summary>
    public async Task<int> CreateWorkOrderAsync(WorkOrderUpsertDto request, CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        var payload = JsonSerializer.Serialize(request, SerializerOptions);
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/workorders", token, cancellationToken, payload, "application/json");
        // Unlike the calls that use EnsureSuccessStatusCode, this one reads the error body first,
        // so the server's reason appears in the exception message.
        if (!response.IsSuccessStatusCode)
        {
            var error = await SafeReadErrorAsync(response, cancellationToken);
            throw new InvalidOperationException($"Work order create failed: {error}");
        }
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<WorkOrderDetailDto>(content, SerializerOptions);
        if (result is null)
        {
            throw new InvalidOperationException("Work order response was empty.");
        }

        return result.WorkOrderId;
    }

    public async Task<int?> ProcessIntakeAsync(
        int intakeId,
        int? workOrderId,
        string? workOrderStatus,
        string? description,
        string? customerConcerns,
        CancellationToken cancellationToken = default)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        // StaffId is always sent as null. The work order id and status may also be null when the
        // caller passes none.
        var payload = JsonSerializer.Serialize(new ProcessIntakeRequest
        {
            StaffId = null,
            WorkOrderId = workOrderId,
            WorkOrderStatus = workOrderStatus,
            Description = description,
            CustomerConcerns = customerConcerns
        }, SerializerOptions);

        using var response = await SendWithFallbackAsync(
            HttpMethod.Put,
            $"api/intake/{intakeId}/process",
            token,
            cancellationToken,
            payload,
            "application/json");

        if (!response.IsSuccessStatusCode)
        {
            var error = await SafeReadErrorAsync(response, cancellationToken);
            throw new InvalidOperationException($"Process intake failed: {error}");
        }

        // Any failure while reading or parsing the success body is caught. The intake has already
        // been processed at this point, so the method falls back to the id it was given instead of
        // throwing.
        try
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(content))
            {
                // An empty success body, such as one from a 204 reply, returns the caller's work
                // order id unchanged, which may itself be null.
                return workOrderId;
            }

            var result = JsonSerializer.Deserialize<ProcessIntakeResponse>(content, SerializerOptions);
            // The server's id wins when present. For example, a null input and a reply with
            // WorkOrderId 42 returns 42, while a reply without the property returns the input id.
            return result?.WorkOrderId ?? workOrderId;
        }
        catch
        {
            return workOrderId;
        }
    }

    /// <summary>
    /// Disposing the client also disposes the HttpClientHandler it was built with.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// An entry is fresh while its age is at most the TTL. With a 60-second TTL, an entry written
    /// 45 seconds ago is fresh and one written 75 seconds ago is stale.
    /// </summary>
    private bool IsCacheFresh(DateTimeOffset updatedAt) => DateTimeOffset.UtcNow - updatedAt <= _apiCacheTtl;

    /// <summary>
    /// Prefixes a logical key with the lowercased, trimmed tenant slug, for example " Shop " and
    /// "staff:page1" becoming "shop:staff:page1". A missing slug gives "unknown:". Each call reads
    /// the tenant settings through LoadTenantAuthAsync, so every cached lookup queries the local
    /// database once.
    /// </summary>
    private async Task<string> BuildCacheKeyAsync(string key, CancellationToken cancellationToken)
    {
        var (slug, _) = await LoadTenantAuthAsync(cancellationToken);
        var tenant = string.IsNullOrWhiteSpace(slug) ? "unknown" : slug.Trim().ToLowerInvariant();
        return $"{tenant}:{key}";
    }

    /// <summary>
    /// Starts at most one background dashboard refresh at a time and returns immediately. The
    /// caller has already been handed the stale value.
    /// </summary>
    private void TryRefreshDashboardInBackground(string cacheKey)
    {
        // Exchange writes 1 and returns the previous value. A previous 1 means another refresh is
        // already running, so this call does nothing.
        if (Interlocked.Exchange(ref _dashboardRefreshInFlight, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None is used because the caller's token belongs to a request
                // that has already returned. The refresh should not be cut off by it.
                _ = await RefreshDashboardSummaryAsync(cacheKey, CancellationToken.None);
            }
            catch
            {
                // stale cache fallback
            }
            finally
            {
                // Resetting the flag in finally means a failed refresh clears it too, so the next
                // stale read can start another attempt.
                Interlocked.Exchange(ref _dashboardRefreshInFlight, 0);
            }
        });
    }

    private void TryRefreshCustomersInBackground(string cacheKey)
    {
        if (Interlocked.Exchange(ref _customersRefreshInFlight, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                _ = await RefreshCustomersAsync(cacheKey, CancellationToken.None);
            }
            catch
            {
                // stale cache fallback
            }
            finally
            {
                Interlocked.Exchange(ref _customersRefreshInFlight, 0);
            }
        });
    }

    /// <summary>
    /// The flag is shared by all counts. While a refresh for count 50 is running, a stale entry for
    /// count 20 does not start its own refresh.
    /// </summary>
    private void TryRefreshWorkOrdersInBackground(string cacheKey, int count)
    {
        if (Interlocked.Exchange(ref _workOrdersRefreshInFlight, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                _ = await RefreshWorkOrdersAsync(cacheKey, count, CancellationToken.None);
            }
            finally
            {
                Interlocked.Exchange(ref _workOrdersRefreshInFlight, 0);
            }
        });
    }

    private void TryRefreshInventoryInBackground(string cacheKey)
    {
        if (Interlocked.Exchange(ref _inventoryRefreshInFlight, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                _ = await RefreshInventoryAsync(cacheKey, CancellationToken.None);
            }
            finally
            {
                Interlocked.Exchange(ref _inventoryRefreshInFlight, 0);
            }
        });
    }

    private void TryRefreshInvoicesInBackground(string cacheKey, int count)
    {
        if (Interlocked.Exchange(ref _invoicesRefreshInFlight, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                _ = await RefreshInvoicesAsync(cacheKey, count, CancellationToken.None);
            }
            finally
            {
                Interlocked.Exchange(ref _invoicesRefreshInFlight, 0);
            }
        });
    }

    private void TryRefreshStaffInBackground(string cacheKey)
    {
        if (Interlocked.Exchange(ref _staffRefreshInFlight, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                _ = await RefreshStaffAsync(cacheKey, CancellationToken.None);
            }
            finally
            {
                Interlocked.Exchange(ref _staffRefreshInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Removes every cache entry whose key starts with the tenant's "staff" prefix, which covers
    /// "slug:staff:page1". When no slug is found it returns without removing anything.
    /// </summary>
    private async Task InvalidateStaffCacheAsync(CancellationToken cancellationToken)
    {
        var (slug, _) = await LoadTenantAuthAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(slug)) return;
        // The prefix is built the same way BuildCacheKeyAsync builds keys (trimmed, lowercased
        // slug). A slug of "Shop" therefore matches keys that start with "shop:staff".
        var prefix = $"{slug.Trim().ToLowerInvariant()}:staff";
        CacheStore.RemoveByPrefix(prefix);
    }

    /// <summary>
    /// Fetches the dashboard summary, stores it under the given key and returns it. It serves both
    /// the first synchronous load and the background refresh, so both paths leave the cache in the
    /// same state.
    /// </summary>
    private async Task<DashboardSummaryDto> RefreshDashboardSummaryAsync(string cacheKey, CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/dashboard/summary", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<DashboardSummaryDto>(content, SerializerOptions) ?? new DashboardSummaryDto();
        CacheStore.Set(cacheKey, result);
        return result;
    }

    /// <summary>
    /// Uses the same first page of 100 rows as a search request, minus the search term. The cached
    /// list and a filtered list therefore have the same page size.
    /// </summary>
    private async Task<IReadOnlyList<CustomerSummaryDto>> RefreshCustomersAsync(string cacheKey, CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/customers?page=1&pageSize=100", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<List<CustomerSummaryDto>>(content, SerializerOptions) ?? [];
        CacheStore.Set(cacheKey, result);
        return result;
    }

    /// <summary>
    /// The count passed in is the same one embedded in the cache key, so the entry always holds a
    /// list fetched with its own count.
    /// </summary>
    private async Task<IReadOnlyList<WorkOrderSummaryDto>> RefreshWorkOrdersAsync(string cacheKey, int count, CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/workorders?count={count}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<List<WorkOrderSummaryDto>>(content, SerializerOptions) ?? [];
        CacheStore.Set(cacheKey, result);
        return result;
    }

    /// <summary>
    /// Requests the bare inventory path with no query, matching the unfiltered call that reads this
    /// cache entry.
    /// </summary>
    private async Task<IReadOnlyList<InventoryPartSummaryDto>> RefreshInventoryAsync(string cacheKey, CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/inventory", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<List<InventoryPartSummaryDto>>(content, SerializerOptions) ?? [];
        CacheStore.Set(cacheKey, result);
        return result;
    }

    private async Task<IReadOnlyList<InvoiceSummaryDto>> RefreshInvoicesAsync(string cacheKey, int count, CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/invoices?count={count}", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<List<InvoiceSummaryDto>>(content, SerializerOptions) ?? [];
        CacheStore.Set(cacheKey, result);
        return result;
    }

    /// <summary>
    /// Requests the bare staff path. A staff change clears this entry through
    /// InvalidateStaffCacheAsync rather than refreshing it.
    /// </summary>
    private async Task<IReadOnlyList<StaffSummaryDto>> RefreshStaffAsync(string cacheKey, CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken);
        using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/staff", token, cancellationToken);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var result = JsonSerializer.Deserialize<List<StaffSummaryDto>>(content, SerializerOptions) ?? [];
        CacheStore.Set(cacheKey, result);
        return result;
    }

    /// <summary>
    /// Returns the held token while it has more than two minutes left, and otherwise logs in again
    /// with the tenant slug and onboarding code. For example, a token expiring in 150 seconds is
    /// reused, while one expiring in 90 seconds causes a new login.
    /// </summary>
    private async Task<string> EnsureTokenAsync(CancellationToken cancellationToken)
    {
        // The two-minute margin keeps a token that is about to expire from being sent on a request
        // that could outlive it.
        if (!string.IsNullOrWhiteSpace(_accessToken) && _accessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(2))
        {
            return _accessToken!;
        }

        var tenantAuth = await LoadTenantAuthAsync(cancellationToken);
        var slug = tenantAuth.slug;
        var onboardingCode = tenantAuth.onboardingCode;
        if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(onboardingCode))
        {
            // Without both values no login is attempted, so every API call fails with this message
            // until the tenant is configured.
            throw new InvalidOperationException("Tenant slug and onboarding code are required.");
        }

        var payload = JsonSerializer.Serialize(new TenantCodeLoginRequest
        {
            Slug = slug,
            OnboardingCode = onboardingCode,
            Platform = "desktop",
            DeviceName = Environment.MachineName,
            DeviceInfo = $"{Environment.OSVersion}"
        }, SerializerOptions);

        // The login itself is sent without a bearer token, because this call is what obtains one.
        using var response = await SendWithFallbackAsync(HttpMethod.Post, "api/auth/tenant-code-login", null, cancellationToken, payload, "application/json");
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        var login = JsonSerializer.Deserialize<TenantCodeLoginResponse>(content, SerializerOptions);
        if (login is null || string.IsNullOrWhiteSpace(login.AccessToken))
        {
            throw new InvalidOperationException("Tenant login did not return an access token.");
        }

        _accessToken = login.AccessToken;
        // If the reply carries no ExpiresAt, the value stays at its default. The two-minute check
        // treats that as expired, so the next call logs in again.
        _accessTokenExpiresAt = login.ExpiresAt;
        return _accessToken;
    }

    /// <summary>
    /// Reads the tenant slug and onboarding code, preferring the first company settings row in the
    /// local database. Only when either value is blank does it load the JSON config file, and then
    /// it fills just the blank value from it.
    /// </summary>
    private async Task<(string slug, string onboardingCode)> LoadTenantAuthAsync(CancellationToken cancellationToken)
    {
        // A new context is created and disposed for each call, so the values reflect the database
        // at the time of the call rather than a cached copy.
        await using var context = new WorkshopDbContext();
        var settings = await context.CompanySettings
            .AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken);

        // Missing rows or null columns become empty strings, so callers only ever need to test for
        // blank values and never for null.
        var slug = settings?.TenantSlug?.Trim() ?? string.Empty;
        var onboardingCode = settings?.TenantOnboardingCode?.Trim() ?? string.Empty;

        // A database value that is present is never replaced by the file. For example, a slug from
        // the database and an onboarding code from the file can be combined.
        if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(onboardingCode))
        {
            // The config file path is built from the current user's application-data folder, so
            // each OS user account can hold its own tenant configuration.
            var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveVo", "tenant-config.json");
            var jsonConfig = TenantStorageConfigStore.Load(configPath);
            if (string.IsNullOrWhiteSpace(slug))
            {
                slug = jsonConfig?.Slug?.Trim() ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(onboardingCode))
            {
                onboardingCode = jsonConfig?.OnboardingCode?.Trim() ?? string.Empty;
            }
        }

        return (slug, onboardingCode);
    }

    /// <summary>
    /// Sends one request to each base address in order until one answers acceptably. A response is
    /// returned from the first address that does not ask for a retry, and always from the last
    /// address. With two addresses, a 503 from the primary is discarded and the fallback is tried,
    /// and the fallback's own 503 is returned to the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithFallbackAsync(
        HttpMethod method,
        string relativeUrl,
        string? bearerToken,
        CancellationToken cancellationToken,
        string? payload = null,
        string? contentType = null)
    {
        Exception? lastException = null;
        for (var i = 0; i < _baseUris.Count; i++)
        {
            // Each attempt builds an absolute URI from its own base, so the client's BaseAddress
            // does not decide which host is used.
            var fullUri = new Uri(_baseUris[i], relativeUrl);
            // A new request message is created per attempt because an HttpRequestMessage cannot be
            // sent twice. Its body content is likewise rebuilt from the payload string each time.
            using var request = new HttpRequestMessage(method, fullUri);
            if (payload is not null)
            {
                // The content type defaults to JSON, encoded as UTF-8, when a payload is given
                // without an explicit type.
                request.Content = new StringContent(payload, Encoding.UTF8, contentType ?? "application/json");
            }

            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
            }

            try
            {
                var response = await _httpClient.SendAsync(request, cancellationToken);
                // Only 502, 503 and 504 lead to the next address, and only if one remains. Any
                // other status, including 500 or 401, is returned immediately.
                if (ShouldRetry(response.StatusCode) && i < _baseUris.Count - 1)
                {
                    response.Dispose();
                    continue;
                }

                // Ownership of the response passes to the caller, who disposes it through its own
                // using declaration.
                return response;
            }
            catch (HttpRequestException ex)
            {
                // A connection-level failure is remembered and the loop moves on. If no later
                // address succeeds, this exception is thrown at the end.
                lastException = ex;
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                lastException = ex; // the client's timeout, not the caller's cancellation: try the next address
            }
        }

        // Reached only when every address failed with an exception. The last exception is
        // rethrown, or a generic one is thrown if the address list was somehow empty.
        throw lastException ?? new HttpRequestException("Could not connect to Tenant API.");
    }

    /// <summary>
    /// Builds the ordered address list with the primary first. A fallback is added only when it is
    /// set and differs from the primary after both get a trailing slash, so the same address
    /// written with and without a slash is not tried twice.
    /// </summary>
    private static IReadOnlyList<Uri> BuildBaseUris(TenantRegistrySettings settings)
    {
        // An empty BaseUrl is passed through unchanged by EnsureTrailingSlash and reaches the Uri
        // constructor as is.
        var primary = EnsureTrailingSlash(settings.BaseUrl);
        var uris = new List<Uri> { new(primary) };

        if (!string.IsNullOrWhiteSpace(settings.FallbackBaseUrl))
        {
            var fallback = new Uri(EnsureTrailingSlash(settings.FallbackBaseUrl));
            if (!uris[0].Equals(fallback))
            {
                uris.Add(fallback);
            }
        }

        return uris;
    }

    /// <summary>
    /// These three statuses signal a gateway or an unavailable upstream, which another address may
    /// not share.
    /// </summary>
    private static bool ShouldRetry(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// Produces a readable error text from a failed response. It prefers the response body and
    /// falls back to the status line when the body is blank or cannot be read.
    /// </summary>
    private static async Task<string> SafeReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(body))
            {
                return body;
            }
        }
        catch
        {
            // ignored
        }

        // Gives, for example, "503 Service Unavailable". A null ReasonPhrase leaves just "503"
        // after the trim.
        return $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
    }

    /// <summary>
    /// Normalises a base address to end in exactly one slash, for example ".../v1" and ".../v1//"
    /// both becoming ".../v1/". Blank input is returned unchanged.
    /// </summary>
    private static string EnsureTrailingSlash(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return value.TrimEnd('/') + "/";
    }

    /// <summary>
    /// Body of the tenant-code login. The serializer writes these properties in camelCase, such as
    /// "slug" and "onboardingCode", and EnsureTokenAsync fills Platform with "desktop" plus the
    /// machine name and OS version.
    /// </summary>
    private sealed class TenantCodeLoginRequest
    {
        public string Slug { get; set; } = string.Empty;
        public string OnboardingCode { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string? DeviceName { get; set; }
        public string? DeviceInfo { get; set; }
    }

    /// <summary>
    /// Login reply, of which only the token and its expiry are read.
    /// </summary>
    private sealed class TenantCodeLoginResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        /// <summary>
        /// Compared against the current UTC time plus two minutes in EnsureTokenAsync to decide
        /// whether a new login is needed.
        /// </summary>
        public DateTimeOffset ExpiresAt { get; set; }
    }

    /// <summary>
    /// Request body for creating and updating work orders. It is public, so callers outside this
    /// client can build it, and it is serialized with the shared camelCase options.
    /// </summary>
    public sealed class WorkOrderUpsertDto
    {
        public int CustomerId { get; set; }
        public int VehicleId { get; set; }
        public string WorkOrderNumber { get; set; } = string.Empty;
        public DateTime? CreatedDate { get; set; }
        public DateTime? ScheduledDate { get; set; }
        public string? Description { get; set; }
        public string? CustomerConcerns { get; set; }
        public string? TechnicianNotes { get; set; }
        public string? InternalNotes { get; set; }
        public int? AssignedTechnicianId { get; set; }
        public int? MileageIn { get; set; }
        public int? MileageOut { get; set; }
        public decimal? TaxRate { get; set; }
        public decimal? DiscountRate { get; set; }
        public bool IsEstimate { get; set; }
        public bool CustomerApproved { get; set; }
        /// <summary>
        /// A new request defaults to the "Pending" status unless the caller sets another one.
        /// </summary>
        public string Status { get; set; } = "Pending";
        /// <summary>
        /// May stay null, in which case the body carries "items": null rather than an empty array.
        /// </summary>
        public IEnumerable<WorkOrderItemUpsertDto>? Items { get; set; }
    }

    /// <summary>
    /// One line of a work order. The labor fields are nullable for lines that are not labor, while
    /// Quantity, UnitPrice and Discount default to zero.
    /// </summary>
    public sealed class WorkOrderItemUpsertDto
    {
        public string ItemType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal? LaborHours { get; set; }
        public decimal? LaborRate { get; set; }
        public decimal Discount { get; set; }
    }

    /// <summary>
    /// Body of the intake-processing PUT. ProcessIntakeAsync always leaves StaffId null and fills
    /// the rest from its parameters.
    /// </summary>
    private sealed class ProcessIntakeRequest
    {
        public int? StaffId { get; set; }
        public int? WorkOrderId { get; set; }
        public string? WorkOrderStatus { get; set; }
        public string? Description { get; set; }
        public string? CustomerConcerns { get; set; }
    }

    /// <summary>
    /// Reply of the intake-processing call. ProcessIntakeAsync takes WorkOrderId from it and keeps
    /// the caller's id when that value is null.
    /// </summary>
    private sealed class ProcessIntakeResponse
    {
        public int IntakeId { get; set; }
        public int? WorkOrderId { get; set; }
        public string Status { get; set; } = string.Empty;
    }
}
