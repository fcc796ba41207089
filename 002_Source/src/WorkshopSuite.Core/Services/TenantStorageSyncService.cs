/*
 * Keeps one local SQLite-style database file in the user's application-data folder and, for S3
 * tenants, mirrors it to a single object in an S3 bucket. A lazily built singleton loads the
 * tenant configuration from a JSON file beside the database, and callers then trigger sync by
 * startup, configuration change or flush. Sync compares the local file's last write time with the
 * object's LastModified and copies whichever side is newer. Configurations with UseApiStorage set
 * skip all S3 traffic.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace WorkshopSuite.Services;

/// <summary>
/// Tenant settings persisted through TenantStorageConfigStore; StorageMode "S3" or "CloudS3" (any
/// case) selects cloud sync.
/// </summary>
public class TenantStorageConfiguration
{
    public string Slug { get; set; } = string.Empty;
    public string OnboardingCode { get; set; } = string.Empty;
    public string StorageMode { get; set; } = "Local";
    public string? LocalDatabasePath { get; set; } = string.Empty;
    public string? StorageBucket { get; set; }
    public string? StorageKeyPrefix { get; set; }
    public string? StorageRegion { get; set; }
    public bool UseApiStorage { get; set; }
}

public class TenantStorageSyncService
{
    /// <summary>
    /// Lazy defers the constructor's disk work until Instance is first read and builds it once.
    /// </summary>
    private static readonly Lazy<TenantStorageSyncService> _instance = new(() => new TenantStorageSyncService());

    private readonly string _configPath;
    private readonly string _databasePath;
    private TenantStorageConfiguration? _configuration;

    public static TenantStorageSyncService Instance => _instance.Value;

    private TenantStorageSyncService()
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveVo");
        Directory.CreateDirectory(baseDir);
        _configPath = Path.Combine(baseDir, "tenant-config.json");
        _databasePath = Path.Combine(baseDir, "WorkshopDatabase.db");
        _configuration = TenantStorageConfigStore.Load(_configPath);
        // A loaded cloud configuration is switched to API storage and saved back, so after startup
        // SyncWithCloudAsync and FlushAsync return early for it until UpdateConfigurationAsync
        // supplies one with UseApiStorage false.
        if (_configuration != null && IsCloudStorage(_configuration) && !_configuration.UseApiStorage)
        {
            _configuration.UseApiStorage = true;
            TenantStorageConfigStore.Save(_configPath, _configuration);
        }
    }

    public string DatabasePath => _databasePath;

    public TenantStorageConfiguration? CurrentConfiguration => _configuration;

    public bool IsCloudStorageEnabled => _configuration != null && IsCloudStorage(_configuration);

    public async Task InitializeAsync()
    {
        await SyncWithCloudAsync();
    }

    public async Task UpdateConfigurationAsync(TenantStorageConfiguration config)
    {
        // The caller's object is changed in place so the saved path always matches this instance's
        // fixed database file.
        config.LocalDatabasePath = _databasePath;

        _configuration = config;
        TenantStorageConfigStore.Save(_configPath, config);

        await SyncWithCloudAsync();
    }

    /// <summary>
    /// Only the JSON file is deleted; the local database file stays on disk.
    /// </summary>
    public void ClearConfiguration()
    {
        _configuration = null;
        TenantStorageConfigStore.Delete(_configPath);
    }

    public async Task FlushAsync()
    {
        // Unlike SyncWithCloudAsync, this uploads without comparing timestamps, so the local copy
        // overwrites the remote one.
        if (_configuration == null || !IsCloudStorage(_configuration) || _configuration.UseApiStorage)
        {
            return;
        }

        await UploadAsync(_configuration);
    }

    public async Task SyncWithCloudAsync()
    {
        if (_configuration == null || !IsCloudStorage(_configuration))
        {
            return;
        }

        // If using API storage mode, skip cloud sync
        if (_configuration.UseApiStorage)
        {
            return;
        }

        var configuration = _configuration;
        var (bucket, key) = ResolveBucketAndKey(configuration);
        if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        var localExists = File.Exists(_databasePath);
        // MinValue for a missing file is never read, because a missing local file takes the
        // download or no-op branch before the comparison.
        var localLastWriteUtc = localExists ? File.GetLastWriteTimeUtc(_databasePath) : DateTime.MinValue;
        DateTimeOffset? remoteLastModifiedUtc = null;

        // Only a 404 is absorbed; other S3 errors, bad credentials included, reach the caller.
        try
        {
            using var client = CreateClient(configuration.StorageRegion);
            var metadata = await client.GetObjectMetadataAsync(bucket, key);
            remoteLastModifiedUtc = metadata.LastModified.ToUniversalTime();
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // No remote object yet.
        }

        // No remote object: upload a local file if there is one; with neither side present nothing
        // happens.
        if (remoteLastModifiedUtc is null)
        {
            if (localExists)
            {
                await UploadAsync(configuration);
            }

            return;
        }

        if (!localExists)
        {
            await DownloadAsync(configuration);
            return;
        }

        // Equal timestamps fall through both branches, so neither side is copied.
        if (localLastWriteUtc > remoteLastModifiedUtc.Value.UtcDateTime)
        {
            await UploadAsync(configuration);
        }
        else if (remoteLastModifiedUtc.Value.UtcDateTime > localLastWriteUtc)
        {
            await DownloadAsync(configuration);
        }
    }

    private static bool IsCloudStorage(TenantStorageConfiguration config)
        => string.Equals(config.StorageMode, "CloudS3", StringComparison.OrdinalIgnoreCase)
           || string.Equals(config.StorageMode, "S3", StringComparison.OrdinalIgnoreCase);

    private async Task DownloadAsync(TenantStorageConfiguration config)
    {
        var (bucket, key) = ResolveBucketAndKey(config);
        if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        try
        {
            using var client = CreateClient(config.StorageRegion);
            using var response = await client.GetObjectAsync(new GetObjectRequest
            {
                BucketName = bucket,
                Key = key
            });

            // append false replaces the whole local file with the object body.
            await response.WriteResponseStreamToFileAsync(_databasePath, append: false, CancellationToken.None);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // No remote object to download.
        }
    }

    /// <summary>
    /// A missing local file is a silent no-op rather than an error.
    /// </summary>
    private async Task UploadAsync(TenantStorageConfiguration config)
    {
        if (!File.Exists(_databasePath))
        {
            return;
        }

        var (bucket, key) = ResolveBucketAndKey(config);
        if (string.IsNullOrWhiteSpace(bucket) || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        using var client = CreateClient(config.StorageRegion);
        var request = new PutObjectRequest
        {
            BucketName = bucket,
            Key = key,
            FilePath = _databasePath
        };

        await client.PutObjectAsync(request);
    }

    private static AmazonS3Client CreateClient(string? region)
    {
        // A blank region falls back to us-east-1; GetBySystemName resolves names such as
        // "eu-west-1".
        var targetRegion = string.IsNullOrWhiteSpace(region) ? RegionEndpoint.USEast1 : RegionEndpoint.GetBySystemName(region);
        return new AmazonS3Client(targetRegion);
    }

    /// <summary>
    /// An empty tuple tells every caller to skip the S3 call when no bucket is set.
    /// </summary>
    private static (string Bucket, string Key) ResolveBucketAndKey(TenantStorageConfiguration config)
    {
        if (string.IsNullOrWhiteSpace(config.StorageBucket))
        {
            return (string.Empty, string.Empty);
        }

        // Slashes are trimmed so "/tenants/acme/" gives "tenants/acme/WorkshopDatabase.db"; the
        // slug is used only when the prefix is null, and an empty prefix gives
        // "/WorkshopDatabase.db".
        var prefix = config.StorageKeyPrefix?.Trim('/') ?? config.Slug ?? "";
        var key = $"{prefix}/WorkshopDatabase.db";
        return (config.StorageBucket!, key);
    }
}
