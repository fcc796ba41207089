/*
 * Looks up a tenant's configuration in a remote registry over HTTP, keyed by a QR code payload
 * that is either a GUID id or a slug. Settings come from appSettings keys. TenantConfigService
 * turns them into an ordered list of one or two base URLs and sends every request through
 * SendWithFallbackAsync. That method attaches a bearer token from TenantRegistryTokenProvider and
 * moves to the fallback only on transport errors or gateway-style status codes. The token provider
 * caches a client-credentials token behind a semaphore until shortly before it expires, and
 * responses are read case-insensitively into TenantConfig.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WorkshopSuite.Services
{
    /// <summary>
    /// Legacy-compatible client over the tenant registry.
    /// </summary>
    public class TenantConfigService : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly TenantRegistrySettings _settings;
        private readonly TenantRegistryTokenProvider _tokenProvider;
        /// <summary>
        /// Holds the primary endpoint first, then the fallback if one is configured and different;
        /// BuildBaseUris always adds the primary, so the list is never empty.
        /// </summary>
        private readonly IReadOnlyList<Uri> _baseUris;
        private bool _disposed;

        public TenantConfigService()
        {
            _settings = TenantRegistrySettings.LoadFromConfiguration();
            // Must run before the HttpClient is built, because the client's BaseAddress is taken
            // from the first entry.
            _baseUris = BuildBaseUris(_settings);

            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = _settings.SkipCertificateValidation
                    ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                    : null
            };

            // Each attempt is sent with an absolute URI built for its own endpoint, so BaseAddress
            // does not decide where a fallback request goes. Timeout applies to each SendAsync
            // call and was already clamped to 5–60 seconds.
            _httpClient = new HttpClient(handler)
            {
                BaseAddress = _baseUris[0],
                Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds)
            };

            // The token provider gets the same settings object but its own HttpClient, so token
            // requests do not go through the fallback list.
            _tokenProvider = new TenantRegistryTokenProvider(_settings);
        }

        /// <summary>
        /// Returns null only when the registry body is the JSON literal null; every other failure
        /// surfaces as an exception.
        /// </summary>
        public async Task<TenantConfig?> GetTenantConfigAsync(string qrCodeData)
        {
            if (string.IsNullOrWhiteSpace(qrCodeData))
                throw new ArgumentException("QR code data cannot be empty", nameof(qrCodeData));

            try
            {
                // guid.ToString() rewrites the id in lowercase hyphenated form, so a braced or
                // upper-case GUID reaches the same URL. Anything that is not a GUID is treated as
                // a slug and lowercased first.
                if (Guid.TryParse(qrCodeData, out var guid))
                    return await GetTenantByIdAsync(guid.ToString());

                return await GetTenantBySlugAsync(qrCodeData.ToLowerInvariant());
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is wrapped here, which includes a non-success reply
                // from the token endpoint; the API-error exceptions thrown by the lookup helpers
                // pass through unchanged.
                throw new Exception($"Failed to connect to Tenant Registry API: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Any non-success status, 404 included, becomes an exception carrying the status and body
        /// text; the slug lookup differs only in giving 404 its own message.
        /// </summary>
        private async Task<TenantConfig?> GetTenantByIdAsync(string tenantId)
        {
            using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/tenants/{tenantId}", CancellationToken.None);
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"API Error {response.StatusCode}: {errorContent}");
            }

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<TenantConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        private async Task<TenantConfig?> GetTenantBySlugAsync(string slug)
        {
            using var response = await SendWithFallbackAsync(HttpMethod.Get, $"api/tenants/slug/{slug}", CancellationToken.None);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception($"Tenant with slug '{slug}' not found");

                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"API Error {response.StatusCode}: {errorContent}");
            }

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<TenantConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        /// <summary>
        /// Probes the tenant list endpoint through the same auth and fallback path; any exception,
        /// such as a failed token fetch, yields false instead of propagating.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            try
            {
                using var response = await SendWithFallbackAsync(HttpMethod.Get, "api/tenants", CancellationToken.None);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A new message is built for every attempt, because HttpClient refuses to send the same
        /// HttpRequestMessage twice. With SkipAuth the token is an empty string.
        /// </summary>
        private async Task<HttpRequestMessage> CreateAuthorizedRequestAsync(HttpMethod method, Uri requestUri, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, requestUri);
            var token = await _tokenProvider.GetTokenAsync(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        /// <summary>
        /// Ordered endpoint client: tries the primary endpoint first and falls
        /// back to the next one only for transport failures or 502/503/504
        /// responses.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithFallbackAsync(HttpMethod method, string relativeUrl, CancellationToken cancellationToken)
        {
            HttpRequestException? lastException = null;

            // Example with two endpoints: if the primary answers 503, that response is disposed
            // and the fallback is tried; whatever the fallback returns, even another 503, is
            // handed back.
            for (var index = 0; index < _baseUris.Count; index++)
            {
                var requestUri = new Uri(_baseUris[index], relativeUrl);
                // The token is fetched outside the try, so a token failure ends the whole send at
                // once without trying the fallback endpoint.
                using var request = await CreateAuthorizedRequestAsync(method, requestUri, cancellationToken);

                try
                {
                    var response = await _httpClient.SendAsync(request, cancellationToken);
                    // A retryable status is returned as-is on the last endpoint, so the caller
                    // still sees the real status code.
                    if (ShouldRetry(response.StatusCode) && index < _baseUris.Count - 1)
                    {
                        // The response is not returned, so it is disposed here to release its
                        // connection before the next attempt.
                        response.Dispose();
                        continue;
                    }

                    // The caller owns the returned response and must dispose it; both lookup
                    // helpers and TestConnectionAsync do so with using.
                    return response;
                }
                catch (HttpRequestException ex)
                {
                    // Only HttpRequestException moves on to the next endpoint; any other
                    // exception, such as a cancellation, leaves the loop at once.
                    lastException = ex;
                }
            }

            // When every endpoint failed at the transport level, the last endpoint's exception is
            // rethrown.
            throw lastException ?? new HttpRequestException("Could not connect to Tenant Registry API.");
        }

        /// <summary>
        /// The trailing slash matters for new Uri(base, relative): a base ending in /v1 would have
        /// that segment replaced, while /v1/ keeps it and appends api/tenants after it.
        /// </summary>
        private static IReadOnlyList<Uri> BuildBaseUris(TenantRegistrySettings settings)
        {
            var primary = EnsureTrailingSlash(settings.BaseUrl);
            var values = new List<Uri> { new Uri(primary) };

            if (!string.IsNullOrWhiteSpace(settings.FallbackBaseUrl))
            {
                var fallback = new Uri(EnsureTrailingSlash(settings.FallbackBaseUrl));
                // Comparison happens after slash normalisation, so a fallback equal to the primary
                // except for a trailing slash is dropped instead of being tried twice.
                if (!values[0].Equals(fallback))
                    values.Add(fallback);
            }

            return values;
        }

        private static bool ShouldRetry(HttpStatusCode statusCode) =>
            statusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

        /// <summary>
        /// Collapses any run of trailing slashes to one, for example "x//" becomes "x/"; blank
        /// input is returned unchanged.
        /// </summary>
        private static string EnsureTrailingSlash(string value) =>
            string.IsNullOrWhiteSpace(value) ? value : value.TrimEnd('/') + "/";

        /// <summary>
        /// Safe to call repeatedly; it disposes both HttpClients and the token provider's semaphore
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _httpClient.Dispose();
            _tokenProvider.Dispose();
            _disposed = true;
        }
    }

    public class TenantConfig
    {
        public string? TenantId { get; set; }
        public string? Slug { get; set; }
        public string? DisplayName { get; set; }
        public string? CompanyName { get; set; }
        public string? PrimaryDomain { get; set; }
        public string? DatabaseFolder { get; set; }
        public string? DatabaseFileName { get; set; }
        public TenantStatus Status { get; set; }
        public BillingStatus BillingStatus { get; set; }
        public StorageMode StorageMode { get; set; }
        public string? StorageBucket { get; set; }
        public string? StorageKeyPrefix { get; set; }
        public string? StorageRegion { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Path.Combine throws ArgumentNullException if either part is null; the ! operators only
        /// silence the compiler's null warnings.
        /// </summary>
        public string FullDatabasePath =>
            System.IO.Path.Combine(DatabaseFolder!, DatabaseFileName!);

        public string ConnectionString =>
            $"Data Source={FullDatabasePath}";

        public bool IsActive => Status == TenantStatus.Active;
        public bool IsCloudStorage => StorageMode == StorageMode.CloudS3;
    }

    // --- Internal configuration + token provider ---------------------------

    internal sealed class TenantRegistrySettings
    {
        /// <summary>
        /// Private, so instances come only from LoadFromConfiguration and carry its defaults,
        /// clamps and null conversions.
        /// </summary>
        private TenantRegistrySettings(string baseUrl, string? fallbackBaseUrl, string authority, string? audience, string clientId, string clientSecret, string? scope, string? tokenEndpoint, int timeoutSeconds, bool skipCertificateValidation, bool skipAuth, int apiCacheTtlSeconds)
        {
            BaseUrl = baseUrl;
            FallbackBaseUrl = fallbackBaseUrl;
            Authority = authority;
            Audience = audience;
            ClientId = clientId;
            ClientSecret = clientSecret;
            Scope = scope;
            TokenEndpoint = tokenEndpoint;
            TimeoutSeconds = timeoutSeconds;
            SkipCertificateValidation = skipCertificateValidation;
            SkipAuth = skipAuth;
            ApiCacheTtlSeconds = apiCacheTtlSeconds;
        }

        public string BaseUrl { get; }
        public string? FallbackBaseUrl { get; }
        public string Authority { get; }
        public string? Audience { get; }
        public string ClientId { get; }
        public string ClientSecret { get; }
        public string? Scope { get; }
        public string? TokenEndpoint { get; }
        public int TimeoutSeconds { get; }
        public bool SkipCertificateValidation { get; }
        public bool SkipAuth { get; }

        /// <summary>
        /// Cache lifetime for registry responses, in seconds.
        /// </summary>
        public int ApiCacheTtlSeconds { get; }

        public static TenantRegistrySettings LoadFromConfiguration()
        {
            // Trailing slashes are trimmed here; BuildBaseUris adds exactly one back before the
            // value is used as a base URI.
            var baseUrl = GetSetting("BaseUrl", "https://api.registry.example/").TrimEnd('/');
            var fallbackBaseUrl = GetSetting("FallbackBaseUrl", string.Empty).TrimEnd('/');
            var authority = GetSetting("Authority", "https://auth.registry.example/").TrimEnd('/');
            var audience = GetSetting("Audience", "tenant-registry-api");
            var clientId = GetSetting("ClientId");
            var clientSecret = GetSetting("ClientSecret");
            var scope = GetSetting("Scope", "tenant-registry.full_access");
            var tokenEndpoint = GetSetting("TokenEndpoint", string.Empty);
            // SkipAuth is true only when the value parses as a boolean true, case-insensitively;
            // anything unparseable counts as false.
            var skipAuth = bool.TryParse(GetSetting("SkipAuth", "false"), out var skip) && skip;

            if (!skipAuth)
            {
                // Without SkipAuth, missing credentials stop construction of TenantConfigService,
                // because that constructor calls this method.
                if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
                    throw new InvalidOperationException(
                        "TenantRegistry.ClientId and TenantRegistry.ClientSecret must be configured in appSettings.");
            }

            var timeoutRaw = GetSetting("TimeoutSeconds", "15");
            if (!int.TryParse(timeoutRaw, out var timeoutSeconds))
                timeoutSeconds = 15;
            // A non-number falls back to 15, and the result is clamped: "120" gives 60, "2" gives
            // 5.
            timeoutSeconds = Math.Clamp(timeoutSeconds, 5, 60);

            var skipCertRaw = GetSetting("SkipSslValidation", "false");
            var skipCert = bool.TryParse(skipCertRaw, out var skipSsl) && skipSsl;

            var cacheTtlRaw = GetSetting("ApiCacheTtlSeconds", "10");
            if (!int.TryParse(cacheTtlRaw, out var apiCacheTtlSeconds))
                apiCacheTtlSeconds = 10;
            // Same pattern with default 10 and range 2–60, so "0" gives 2.
            apiCacheTtlSeconds = Math.Clamp(apiCacheTtlSeconds, 2, 60);

            return new TenantRegistrySettings(
                baseUrl,
                string.IsNullOrWhiteSpace(fallbackBaseUrl) ? null : fallbackBaseUrl,
                authority,
                audience,
                clientId!,
                clientSecret!,
                string.IsNullOrWhiteSpace(scope) ? null : scope,
                string.IsNullOrWhiteSpace(tokenEndpoint) ? null : tokenEndpoint,
                timeoutSeconds,
                skipCert,
                skipAuth,
                apiCacheTtlSeconds);
        }

        /// <summary>
        /// Keys are read with a TenantRegistry. prefix. The fallback applies only when the key is
        /// absent; a key present with an empty value returns an empty string.
        /// </summary>
        internal static string GetSetting(string key, string? fallback = null)
        {
            var value = System.Configuration.ConfigurationManager.AppSettings[$"TenantRegistry.{key}"];
            return value ?? fallback ?? string.Empty;
        }
    }

    internal sealed class TenantRegistryTokenProvider : IDisposable
    {
        /// <summary>
        /// Web defaults match property names case-insensitively and use camelCase.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
        private readonly TenantRegistrySettings _settings;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Allows one token refresh at a time; concurrent callers wait instead of each requesting a
        /// token.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _lock = new(1, 1);

        private string? _accessToken;
        /// <summary>
        /// Starts at the default minimum value, so the first call always requests a token.
        /// </summary>
        private DateTimeOffset _expiresAt;
        private bool _disposed;

        public TenantRegistryTokenProvider(TenantRegistrySettings settings)
        {
            _settings = settings;

            var handler = new HttpClientHandler();
            if (settings.SkipCertificateValidation)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

            _httpClient = new HttpClient(handler);
        }

        public async Task<string> GetTokenAsync(CancellationToken cancellationToken)
        {
            // Returns without any network call; CreateAuthorizedRequestAsync still adds a Bearer
            // header with this empty value.
            if (_settings.SkipAuth)
                return string.Empty;

            // Lock-free fast path for a cached token that has not reached its early expiry.
            if (!string.IsNullOrWhiteSpace(_accessToken) && DateTimeOffset.UtcNow < _expiresAt)
                return _accessToken!;

            await _lock.WaitAsync(cancellationToken);
            try
            {
                // Checked again after waiting, since another caller may have refreshed the token
                // while this one waited for the lock.
                if (!string.IsNullOrWhiteSpace(_accessToken) && DateTimeOffset.UtcNow < _expiresAt)
                    return _accessToken!;

                var form = new Dictionary<string, string>
                {
                    ["grant_type"] = "client_credentials",
                    ["client_id"] = _settings.ClientId,
                    ["client_secret"] = _settings.ClientSecret
                };

                if (!string.IsNullOrWhiteSpace(_settings.Audience))
                    form["audience"] = _settings.Audience!;

                if (!string.IsNullOrWhiteSpace(_settings.Scope))
                    form["scope"] = _settings.Scope!;

                var tokenEndpoint = ResolveTokenEndpoint();
                using var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint)
                {
                    Content = new FormUrlEncodedContent(form)
                };
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using var response = await _httpClient.SendAsync(request, cancellationToken);
                // Throws HttpRequestException for any non-2xx reply from the token endpoint.
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var tokenResponse = await JsonSerializer.DeserializeAsync<TokenResponse>(stream, SerializerOptions, cancellationToken);
                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                    throw new InvalidOperationException("Token endpoint returned an empty access token.");

                _accessToken = tokenResponse.AccessToken;
                // Expiry is set 60 seconds early but at least 60 seconds out: 3600 gives 3540 s,
                // 90 gives 60 s, and 0 or negative becomes 300, which gives 240 s.
                var expiresIn = tokenResponse.ExpiresIn <= 0 ? 300 : tokenResponse.ExpiresIn;
                _expiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, expiresIn - 60));
                return _accessToken!;
            }
            finally
            {
                // Released in finally so a failed fetch does not block later callers.
                _lock.Release();
            }
        }

        /// <summary>
        /// An explicit TokenEndpoint wins; otherwise the path oauth/token is appended to the
        /// authority with a single slash between them.
        /// </summary>
        private string ResolveTokenEndpoint()
        {
            if (!string.IsNullOrWhiteSpace(_settings.TokenEndpoint))
                return _settings.TokenEndpoint!;

            var authority = _settings.Authority.TrimEnd('/');
            return $"{authority}/oauth/token";
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _httpClient.Dispose();
            _lock.Dispose();
            _disposed = true;
        }

        private sealed class TokenResponse
        {
            public string AccessToken { get; set; } = string.Empty;
            public int ExpiresIn { get; set; }
            public string TokenType { get; set; } = "Bearer";
        }
    }
}
