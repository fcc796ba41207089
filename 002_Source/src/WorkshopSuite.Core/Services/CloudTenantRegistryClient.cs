/*
 * Resolves a shop's tenant record from a cloud registry over HTTP, trying a primary base address
 * and then an optional fallback. The constructor loads settings once and fixes the address list,
 * the request timeout and the token provider for the client's lifetime. ResolveTenantAsync builds
 * the query and SendWithFallbackAsync walks the addresses, authorising a fresh request each time.
 * The returned status is then mapped to a result, to null or to a TenantRegistryException. The
 * client owns its HttpClient and token provider and releases both in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WorkshopSuite.Services
{
    public class CloudTenantRegistryClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly TenantRegistrySettings _settings;
        private readonly TenantRegistryTokenProvider _tokenProvider;
        private readonly IReadOnlyList<Uri> _baseUris;
        /// <summary>
        /// Matches JSON property names regardless of case on top of the web defaults, and is shared
        /// by every deserialisation in this client.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        public CloudTenantRegistryClient()
        {
            _settings = TenantRegistrySettings.LoadFromConfiguration();
            // The list holds the primary address first and at most one distinct fallback, so index
            // 0 exists whenever construction succeeds.
            _baseUris = BuildBaseUris(_settings);

            var handler = new HttpClientHandler();

            _httpClient = new HttpClient(handler)
            {
                BaseAddress = _baseUris[0],
                Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds)
            };
            _tokenProvider = new TenantRegistryTokenProvider(_settings);
        }

        /// <summary>
        /// Resolves a tenant by slug and optional onboarding code.
        /// Returns null if the tenant was not found on the registry.
        /// Throws for auth failures, onboarding code mismatch, or transport errors.
        /// </summary>
        public async Task<TenantResolveResult?> ResolveTenantAsync(
            string slug,
            string? onboardingCode,
            CancellationToken cancellationToken = default)
        {
            // Only the slug is required; a blank onboarding code is simply left out of the query.
            if (string.IsNullOrWhiteSpace(slug))
            {
                throw new ArgumentException("Slug is required.", nameof(slug));
            }

            // Trimming and escaping keep the slug a single query value, so " main st " becomes
            // "main%20st".
            var normalizedSlug = Uri.EscapeDataString(slug.Trim());
            var url = $"api/tenants/resolve?slug={normalizedSlug}";
            if (!string.IsNullOrWhiteSpace(onboardingCode))
            {
                url += $"&code={Uri.EscapeDataString(onboardingCode.Trim())}";
            }

            try
            {
                // A transport failure on the last base address surfaces here as
                // HttpRequestException, which the catch below turns into an Unknown registry
                // error.
                using var response = await SendWithFallbackAsync(HttpMethod.Get, url, cancellationToken);
                // A 404 means the slug is unknown, which is a normal outcome and yields null
                // instead of an exception.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                // A 403 is raised as InvalidCode so callers can tell a wrong onboarding code apart
                // from a missing tenant.
                if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new TenantRegistryException(
                        "The onboarding code you entered does not match this shop.",
                        TenantRegistryError.InvalidCode);
                }

                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new TenantRegistryException(
                        "Desktop credentials were rejected by the registry API.",
                        TenantRegistryError.AuthenticationFailed);
                }

                // Any other non-success status, including a 502, 503 or 504 from the last base
                // address, throws HttpRequestException here, and the catch below wraps it as
                // Unknown.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                // A body of JSON null deserialises to null, which callers receive the same way as
                // a not-found tenant.
                return JsonSerializer.Deserialize<TenantResolveResult>(json, SerializerOptions);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is wrapped; the TenantRegistryException instances
                // thrown above pass through unchanged.
                throw new TenantRegistryException(
                    $"Could not connect to Tenant Registry API: {ex.Message}",
                    TenantRegistryError.Unknown);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
            _tokenProvider.Dispose();
        }

        /// <summary>
        /// Each attempt needs its own message because an HttpRequestMessage can be sent only once,
        /// and each one asks the provider for a token again.
        /// </summary>
        private async Task<HttpRequestMessage> CreateAuthorizedRequestAsync(
            HttpMethod method,
            Uri requestUri,
            CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, requestUri);
            var token = await _tokenProvider.GetTokenAsync(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        private async Task<HttpResponseMessage> SendWithFallbackAsync(
            HttpMethod method,
            string relativeUrl,
            CancellationToken cancellationToken)
        {
            // Holds the transport failure from the latest attempt so the final throw reports what
            // happened last.
            HttpRequestException? lastException = null;

            for (var i = 0; i < _baseUris.Count; i++)
            {
                var requestUri = new Uri(_baseUris[i], relativeUrl);
                using var request = await CreateAuthorizedRequestAsync(method, requestUri, cancellationToken);

                try
                {
                    var response = await _httpClient.SendAsync(request, cancellationToken);
                    // A 502, 503 or 504 moves on to the next address only while one remains, and
                    // on the last address the response is returned for the caller to handle. For
                    // example, with two addresses, a 503 from the primary followed by a 200 from
                    // the fallback returns the fallback's response.
                    if (ShouldRetry(response.StatusCode) && i < _baseUris.Count - 1)
                    {
                        // The discarded response is disposed here because the caller never sees
                        // it.
                        response.Dispose();
                        continue;
                    }

                    return response;
                }
                catch (HttpRequestException ex)
                {
                    lastException = ex;
                }
            }

            // Reaching this line means the last attempt threw, so lastException is set; the new
            // exception applies only to an empty address list.
            throw lastException ?? new HttpRequestException("Could not connect to Tenant Registry API.");
        }

        private static IReadOnlyList<Uri> BuildBaseUris(TenantRegistrySettings settings)
        {
            var primary = EnsureTrailingSlash(settings.BaseUrl);
            var uris = new List<Uri> { new Uri(primary) };

            if (!string.IsNullOrWhiteSpace(settings.FallbackBaseUrl))
            {
                var fallback = new Uri(EnsureTrailingSlash(settings.FallbackBaseUrl));
                // A fallback equal to the primary is dropped so the same host is not tried twice.
                if (!uris[0].Equals(fallback))
                {
                    uris.Add(fallback);
                }
            }

            return uris;
        }

        private static bool ShouldRetry(System.Net.HttpStatusCode statusCode)
        {
            return statusCode == System.Net.HttpStatusCode.BadGateway ||
                   statusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                   statusCode == System.Net.HttpStatusCode.GatewayTimeout;
        }

        private static string EnsureTrailingSlash(string value)
        {
            // Blank input is returned unchanged, so a blank BaseUrl reaches the Uri constructor in
            // BuildBaseUris and fails there.
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return value.TrimEnd('/') + "/";
        }
    }

    public class TenantResolveResult
    {
        public Guid TenantId { get; set; }
        public string Slug { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string PrimaryDomain { get; set; } = string.Empty;
        public string CanonicalHost { get; set; } = string.Empty;
        public string DatabaseFolder { get; set; } = string.Empty;
        public string DatabaseFileName { get; set; } = string.Empty;
        public string OnboardingCode { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string BillingStatus { get; set; } = string.Empty;
        public string StorageMode { get; set; } = string.Empty;
        /// <summary>
        /// Stays true when the registry response omits this property, while the other flags then
        /// stay false.
        /// </summary>
        public bool AllowLocalStorageFallback { get; set; } = true;
        public bool AllowLegacyCopy { get; set; }
        public bool SmsEnabled { get; set; }
        public string? StorageBucket { get; set; }
        public string? StorageKeyPrefix { get; set; }
        public string? StorageRegion { get; set; }

        /// <summary>
        /// Both fields are trimmed and compared without case. Status " active " with BillingStatus
        /// "Trial" is active, but "Active" with "PastDue" is not.
        /// </summary>
        public bool IsActive =>
            (Status?.Trim() ?? string.Empty).Equals("Active", StringComparison.OrdinalIgnoreCase) &&
            ((this.BillingStatus?.Trim() ?? string.Empty).Equals("Trial", StringComparison.OrdinalIgnoreCase) ||
             (this.BillingStatus?.Trim() ?? string.Empty).Equals("Active", StringComparison.OrdinalIgnoreCase));

        public string IntakeUrl => string.IsNullOrWhiteSpace(CanonicalHost) ? string.Empty : $"https://{CanonicalHost}/intake";
        public string TechnicianUrl => string.IsNullOrWhiteSpace(CanonicalHost) ? string.Empty : $"https://{CanonicalHost}/technician";

        public override string ToString() => $"{DisplayName} ({Slug}) - {Status}/{this.BillingStatus}";
    }

    public class TenantRegistryException : Exception
    {
        public TenantRegistryError Error { get; }

        public TenantRegistryException(string message, TenantRegistryError error) : base(message)
        {
            Error = error;
        }
    }
}
