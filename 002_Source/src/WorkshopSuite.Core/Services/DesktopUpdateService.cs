/*
 * Finds the latest desktop installer manifest, compares it with the running version, and can
 * download, checksum-verify and launch that installer. In cloud API mode the manifest is first
 * requested from the tenant API, then from a configured URL and a fixed fallback URL, with
 * {channel} filled from settings. Callers run CheckForUpdateAsync first and pass its Manifest to
 * DownloadAndLaunchInstallerAsync. A single HttpClient with a clamped timeout serves both manifest
 * fetches and downloads.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkshopSuite.Models;

namespace WorkshopSuite.Services
{
    public sealed class DesktopUpdateService : IDisposable
    {
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _httpClient;
        private readonly string _channel;
        private readonly string _manifestUrlTemplate;
        private readonly string _manifestFallbackUrl;
        /// <summary>
        /// Owned by this service and disposed with it, and used only in cloud API mode.
        /// </summary>
        private readonly TenantApiClient _tenantApiClient = new TenantApiClient();
        private readonly int _downloadTimeoutSeconds;

        public DesktopUpdateService()
        {
            _channel = GetSetting("DesktopUpdates.Channel", "stable");
            _manifestUrlTemplate = GetSetting(
                "DesktopUpdates.ManifestUrl",
                "https://installers.example/Desktop+(Windows)/latest.json");
            _manifestFallbackUrl = "https://installers.example/Desktop+(Windows)/latest.json";
            // A non-integer setting falls back to 300, and the result is clamped to 30..1200
            // seconds, so "5" becomes 30 and "5000" becomes 1200.
            if (!int.TryParse(GetSetting("DesktopUpdates.DownloadTimeoutSeconds", "300"), out _downloadTimeoutSeconds))
            {
                _downloadTimeoutSeconds = 300;
            }

            _downloadTimeoutSeconds = Math.Clamp(_downloadTimeoutSeconds, 30, 1200);
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(_downloadTimeoutSeconds)
            };
        }

        public async Task<DesktopUpdateCheckResult?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        {
            DesktopUpdateManifest? manifest = null;
            // Any exception from the tenant API, cancellation included, is swallowed and leaves
            // the direct manifest URLs as the source.
            if (CloudModeHelper.IsCloudApiMode())
            {
                try
                {
                    manifest = await _tenantApiClient.GetLatestDesktopUpdateAsync(_channel, cancellationToken);
                }
                catch
                {
                    manifest = null;
                }
            }

            manifest ??= await GetManifestDirectAsync(cancellationToken);
            // Without both a version and a download URL there is nothing to offer, so the check
            // returns null.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                return null;
            }

            var currentVersion = GetCurrentAppVersion();
            if (!TryParseVersion(manifest.Version, out var latestVersion))
            {
                return null;
            }

            var mandatory = manifest.Mandatory;
            if (TryParseVersion(manifest.MinSupportedVersion, out var minSupported) && currentVersion < minSupported)
            {
                mandatory = true;
            }

            // IsMandatory is set apart from IsUpdateAvailable, so it can be true even when no
            // newer version exists.
            return new DesktopUpdateCheckResult
            {
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                IsUpdateAvailable = latestVersion > currentVersion,
                IsMandatory = mandatory,
                Manifest = manifest
            };
        }

        public async Task<bool> DownloadAndLaunchInstallerAsync(DesktopUpdateManifest manifest, CancellationToken cancellationToken = default)
        {
            // Without a checksum nothing is downloaded, and the method returns false instead of
            // launching a file it cannot verify.
            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                return false;
            }

            var installerPath = BuildInstallerPath(manifest.Version, manifest.DownloadUrl);
            var directory = Path.GetDirectoryName(installerPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // File.Create truncates any installer left from an earlier run of the same version.
            await using (var stream = await _httpClient.GetStreamAsync(manifest.DownloadUrl, cancellationToken))
            {
                await using (var file = File.Create(installerPath))
                {
                    await stream.CopyToAsync(file, cancellationToken);
                }
            }

            // Hashing starts only after both streams are closed, so the whole file is on disk and
            // no longer held by the writer.
            var computed = ComputeSha256(installerPath);
            // Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison
            // against the trimmed manifest value. On a mismatch the file is deleted before the
            // exception.
            if (!computed.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(installerPath);
                throw new InvalidOperationException("Downloaded installer failed checksum verification.");
            }

            // Shell execute lets Windows open the file by its type, which also covers a non-.exe
            // extension taken from the URL.
            var processInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            };

            Process.Start(processInfo)?.Dispose(); // the installer runs on its own: release only our handle to it
            return true;
        }

        public void Dispose()
        {
            _tenantApiClient.Dispose();
            _httpClient.Dispose();
        }

        private static string GetSetting(string key, string fallback)
        {
            // Only a missing key uses the fallback; a key set to an empty value returns empty,
            // which ExpandChannel and the candidate loop then skip.
            return ConfigurationManager.AppSettings[key] ?? fallback;
        }

        private async Task<DesktopUpdateManifest?> GetManifestDirectAsync(CancellationToken cancellationToken)
        {
            var candidateUrls = new[]
            {
                ExpandChannel(_manifestUrlTemplate),
                ExpandChannel(_manifestFallbackUrl)
            };

            // URLs are tried in order, and any failure, whether an HTTP error, bad JSON or
            // cancellation, moves on to the next one.
            foreach (var candidate in candidateUrls)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                try
                {
                    var response = await _httpClient.GetStringAsync(candidate, cancellationToken);
                    var parsed = JsonSerializer.Deserialize<DesktopUpdateManifest>(response, SerializerOptions);
                    // A body of JSON null parses to null and also moves on to the next URL.
                    if (parsed is not null)
                    {
                        return parsed;
                    }
                }
                catch
                {
                    // Continue to the next candidate.
                }
            }

            return null;
        }

        private static Version GetCurrentAppVersion()
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            return version ?? new Version(0, 0, 0, 0);
        }

        private static bool TryParseVersion(string? value, out Version version)
        {
            version = new Version(0, 0, 0, 0);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            // A pre-release suffix is cut at the first dash, so "2.1.0-rc1" becomes "2.1.0". A
            // dash at index 0 is kept, and the parse then fails.
            var dashIndex = trimmed.IndexOf('-', StringComparison.Ordinal);
            if (dashIndex > 0)
            {
                trimmed = trimmed[..dashIndex];
            }

            // Version.TryParse needs two to four numeric parts, so "3" returns false.
            return Version.TryParse(trimmed, out version);
        }

        private static string BuildInstallerPath(string version, string downloadUrl)
        {
            // Removing spaces and slashes keeps the version from adding folders to the path.
            var safeVersion = version.Replace(" ", string.Empty).Replace("/", string.Empty).Replace("\\", string.Empty);
            var extension = ".exe";

            try
            {
                var uri = new Uri(downloadUrl);
                // The extension comes from the URL path, so ".../setup.msi?x=1" gives ".msi"; an
                // unparsable URL or one without an extension keeps ".exe".
                var ext = Path.GetExtension(uri.AbsolutePath);
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    extension = ext;
                }
            }
            catch
            {
                // Use default extension.
            }

            // The installer lands in a fixed folder under the user's temp path, named with the
            // version, e.g. ...-Setup-2.1.0.msi.
            return Path.Combine(Path.GetTempPath(), "NorveVo-Updates", $"NorveVo-Setup-{safeVersion}{extension}");
        }

        private string ExpandChannel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // "{channel}" is matched without case, so ".../{Channel}/latest.json" with channel
            // "beta" gives ".../beta/latest.json"; a template without the placeholder is returned
            // unchanged.
            return value.Replace("{channel}", _channel, StringComparison.OrdinalIgnoreCase);
        }

        private static string ComputeSha256(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            var hash = SHA256.HashData(stream);
            // Produces 64 uppercase hex characters for the 32-byte digest.
            return Convert.ToHexString(hash);
        }
    }
}
