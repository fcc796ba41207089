using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using WorkshopSuite.Core.Security;
using WorkshopSuite.Core.Services;
using WorkshopSuite.Helpers;
using WorkshopSuite.Services;

namespace NorveVo.Core.Tests;

public class CoreServicesTests
{
    private static string ConfigPath => Path.Combine(TestAppData.NorveVoFolder, "tenant-config.json");

    /// <summary>
    /// Runs the parameterless constructor even when it is not public. This gives a new instance
    /// apart from the shared Instance, so whatever the constructor loads from disk is loaded
    /// afresh.
    /// </summary>
    private static T NewSingleton<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;

    [Fact]
    public void FirstRunGate_SavedConfigurationLoadsBack_MissingOrBrokenLoadsAsNull()
    {
        var path = Path.Combine(TestAppData.Root, "gate", "tenant-config.json");
        // A missing file loads as null, and so does the malformed JSON written below, rather than
        // throwing.
        Assert.Null(TenantStorageConfigStore.Load(path));

        TenantStorageConfigStore.Save(path, new TenantStorageConfiguration { Slug = "demo", OnboardingCode = "ABC123", StorageMode = "Local" });
        var loaded = TenantStorageConfigStore.Load(path);
        Assert.NotNull(loaded);
        Assert.Equal("demo", loaded!.Slug);
        Assert.Equal("ABC123", loaded.OnboardingCode);

        File.WriteAllText(path, "{ not json");
        Assert.Null(TenantStorageConfigStore.Load(path));
    }

    [Theory]
    [InlineData("CloudS3", true)]
    [InlineData("S3", true)]
    [InlineData("Local", false)]
    public async Task StorageMode_CloudNamesSwitchToApiStorageOnLoad(string storageMode, bool cloud)
    {
        TenantStorageConfigStore.Save(ConfigPath, new TenantStorageConfiguration { Slug = "demo", OnboardingCode = "ABC123", StorageMode = storageMode });
        try
        {
            // What App.OnStartup gets on the next start: the service loads tenant-config.json
            var loaded = NewSingleton<TenantStorageSyncService>();
            // CloudS3 and S3 both turn UseApiStorage on and Local leaves it off. This holds both
            // for a freshly built service and for a direct load of the file.
            Assert.Equal(cloud, loaded.CurrentConfiguration!.UseApiStorage);
            Assert.Equal(cloud, TenantStorageConfigStore.Load(ConfigPath)!.UseApiStorage);

            // Applying the loaded configuration to the shared Instance must switch
            // CloudModeHelper's mode to match. It must also point WorkshopDbContext at the
            // service's DatabasePath.
            await TenantStorageSyncService.Instance.UpdateConfigurationAsync(loaded.CurrentConfiguration);
            Assert.Equal(cloud, CloudModeHelper.IsCloudApiMode());
            using var context = new WorkshopDbContext();
            Assert.Equal(TenantStorageSyncService.Instance.DatabasePath, context.Database.GetDbConnection().DataSource);
        }
        finally
        {
            // The shared Instance keeps its configuration across tests, so it is cleared even when
            // an assertion fails.
            TenantStorageSyncService.Instance.ClearConfiguration();
        }
    }

    [Fact]
    public void ApiResponseCache_ReloadsFromFile_RemoveByPrefixKeepsOthers()
    {
        ApiResponseCacheStore.Instance.Set("demo:customers:page1", new List<string> { "Ann Lee" });
        ApiResponseCacheStore.Instance.Set("demo:staff:page1", new List<string> { "John Doe" });
        ApiResponseCacheStore.Instance.Set("other:staff:page1", new List<string> { "Jane Doe" });

        // Entries set on the shared Instance are expected in the cache file, because a new
        // instance reads them back with their update time, which must be under a minute old.
        var reloaded = NewSingleton<ApiResponseCacheStore>();
        Assert.True(reloaded.TryGet("demo:customers:page1", out List<string> customers, out var updatedAt));
        Assert.Equal(["Ann Lee"], customers);
        Assert.True(DateTimeOffset.UtcNow - updatedAt < TimeSpan.FromMinutes(1));

        // Only keys beginning with demo:staff go. The other:staff key survives because it merely
        // contains the prefix.
        reloaded.RemoveByPrefix("demo:staff");
        Assert.False(reloaded.TryGet("demo:staff:page1", out List<string> _, out _));
        Assert.True(reloaded.TryGet("demo:customers:page1", out List<string> _, out _));
        Assert.True(reloaded.TryGet("other:staff:page1", out List<string> _, out _));
    }

    [Fact]
    public void StaffPassword_HashVerifiesOnlyItsOwnPassword()
    {
        var hash = PasswordHelper.HashPassword("Secret#1");

        // Hashing the same password twice gives different strings, yet each verifies. The check is
        // case-sensitive, and a malformed hash gives false rather than an exception.
        Assert.NotEqual(hash, PasswordHelper.HashPassword("Secret#1"));
        Assert.True(PasswordHelper.VerifyPassword("Secret#1", hash));
        Assert.False(PasswordHelper.VerifyPassword("secret#1", hash));
        Assert.False(PasswordHelper.VerifyPassword("Secret#1", "not-a-hash"));
    }

    [Fact]
    public void TechnicianPin_GeneratedHashedAndVerified()
    {
        var pin = TechnicianPinHelper.GeneratePin(6);
        Assert.Matches("^[0-9]{6}$", pin);

        var (hash, salt) = TechnicianPinHelper.HashPin(pin);
        Assert.True(TechnicianPinHelper.VerifyPin(pin, hash, salt));
        // The wrong PIN is picked so that it always differs from the generated one.
        Assert.False(TechnicianPinHelper.VerifyPin(pin == "000000" ? "111111" : "000000", hash, salt));
    }

    [Fact]
    public async Task TenantStatusCheck_WithoutSlug_ReturnsNullWithoutCallingOut()
    {
        using (var context = TestAppData.FreshDatabase())
        {
            Assert.Empty(context.CompanySettings);
        }

        // With no company settings and no config file there is no slug. Pending staying false
        // shows the monitor never connected to the listening registry.
        TenantStorageConfigStore.Delete(ConfigPath);
        var registry = new TcpListener(IPAddress.Loopback, 0);
        registry.Start();
        try
        {
            TestConfig.SetAppSetting("TenantRegistry.BaseUrl", $"http://127.0.0.1:{((IPEndPoint)registry.LocalEndpoint).Port}/");
            using var monitor = new TenantStatusMonitor();

            Assert.Null(await monitor.CheckAsync());
            Assert.False(registry.Pending());
        }
        finally
        {
            registry.Stop();
        }
    }

    [Fact]
    public async Task Sms_WhenDisabled_SendsNothing()
    {
        var sms = new SMSService(new SMSSettings { EnableSMS = false, AccountSid = "AC1", AuthToken = "t", FromPhoneNumber = "+15550000000" });

        Assert.False(await sms.SendSMSAsync("5551234567", "Your vehicle is ready"));
    }

    [Fact]
    public async Task DesktopUpdateCheck_ComparesTheManifestWithTheRunningApp()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // The listener is opened only to obtain a free port and is closed at once, so HttpListener
        // can bind that port.
        probe.Stop();

        var running = Assembly.GetEntryAssembly()!.GetName().Version!;
        var latest = new Version(running.Major, running.Minor + 1, 0);
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Answers exactly one request. The listener takes any path under its prefix, so whatever
        // the service puts for the channel placeholder reaches it.
        var serve = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var body = Encoding.UTF8.GetBytes($"{{\"version\":\"{latest}\",\"downloadUrl\":\"http://127.0.0.1:{port}/setup.exe\"}}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        TestConfig.SetAppSetting("DesktopUpdates.ManifestUrl", $"http://127.0.0.1:{port}/{{channel}}/latest.json");
        using var updates = new DesktopUpdateService();
        var result = await updates.CheckForUpdateAsync();
        // Awaiting the serving task surfaces any error on the server side.
        await serve;

        Assert.NotNull(result);
        Assert.Equal(running, result!.CurrentVersion);
        Assert.Equal(latest, result.LatestVersion);
        Assert.True(result.IsUpdateAvailable);
    }
}
