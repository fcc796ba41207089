using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Services
{
    /// <summary>
    /// Resolves the current tenant against the tenant registry and caches its
    /// status, billing and storage details in CompanySettings.
    /// </summary>
    public sealed class TenantStatusMonitor : IDisposable
    {
        private readonly CloudTenantRegistryClient _registryClient;
        private bool _disposed;

        public TenantStatusMonitor()
        {
            _registryClient = new CloudTenantRegistryClient();
        }

        /// <summary>
        /// Runs one tenant-registry check. Resolves the tenant, refreshes the
        /// status snapshot cached in CompanySettings, then returns the effective
        /// state as a <see cref="TenantStatusSnapshot"/> for the caller.
        /// </summary>
        public async Task<TenantStatusSnapshot?> CheckAsync(CancellationToken cancellationToken = default)
        {
            await using var context = new WorkshopDbContext();

            var settings = await context.CompanySettings.FirstOrDefaultAsync(cancellationToken);
            if (settings == null)
            {
                settings = new CompanySettings();
                context.CompanySettings.Add(settings);
            }

            // Slug and onboarding code live in CompanySettings (DB). We keep a
            // best-effort read from the client-side tenant-config.json as a
            // fallback for installs that still carry them only in that file.
            var slug = settings?.TenantSlug?.Trim();
            var onboardingCode = settings?.TenantOnboardingCode?.Trim();

            if (string.IsNullOrWhiteSpace(slug))
            {
                var fileSlug = LoadTenantSlugFromConfig();
                if (!string.IsNullOrWhiteSpace(fileSlug))
                {
                    slug = fileSlug;

                    // Backfill the DB so the next startup doesn't need the config file.
                    if (settings != null && string.IsNullOrWhiteSpace(settings.TenantSlug))
                    {
                        settings.TenantSlug = slug;
                        await context.SaveChangesAsync(cancellationToken);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(onboardingCode))
            {
                var fileCode = LoadOnboardingCodeFromConfig();
                if (!string.IsNullOrWhiteSpace(fileCode))
                {
                    onboardingCode = fileCode;
                }
            }

            if (string.IsNullOrWhiteSpace(slug))
                return null;

            TenantResolveResult? reg;
            try
            {
                reg = await _registryClient.ResolveTenantAsync(slug, onboardingCode, cancellationToken);
            }
            catch
            {
                return null;
            }

            if (reg == null)
                return null;

            settings!.TenantStatus = reg.Status;
            settings.TenantBillingStatus = reg.BillingStatus;
            settings.TenantCanonicalHost = string.IsNullOrWhiteSpace(reg.CanonicalHost) ? settings.TenantCanonicalHost : reg.CanonicalHost;
            settings.TenantStorageMode = reg.StorageMode;
            settings.TenantStorageBucket = reg.StorageBucket;
            settings.TenantStorageKeyPrefix = reg.StorageKeyPrefix;
            settings.TenantStorageRegion = reg.StorageRegion;
            settings.LastUpdated = DateTime.Now;

            await context.SaveChangesAsync(cancellationToken);
            return new TenantStatusSnapshot(reg.IsActive, reg.Status, reg.BillingStatus);
        }

        private static string? LoadTenantSlugFromConfig()
        {
            try
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveVo",
                    "tenant-config.json");

                var config = TenantStorageConfigStore.Load(path);
                return config?.Slug?.Trim();
            }
            catch
            {
                return null;
            }
        }

        private static string? LoadOnboardingCodeFromConfig()
        {
            try
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "NorveVo",
                    "tenant-config.json");

                var config = TenantStorageConfigStore.Load(path);
                return config?.OnboardingCode?.Trim();
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _registryClient.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Slim view of the resolved tenant: the active flag, the status and the
    /// billing status.
    /// </summary>
    public sealed record TenantStatusSnapshot(bool IsActive, string Status, string BillingStatus);
}
