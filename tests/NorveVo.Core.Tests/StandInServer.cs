using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using NorveVo.Core.Data;
using NorveVo.Core.Models;
using WorkshopServer;

namespace NorveVo.Core.Tests;

/// <summary>
/// The server stand-in, started in this process on 127.0.0.1 with a free port; the tests' own
/// configuration file points TenantRegistry.BaseUrl at it.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Finds a free port and releases it so the server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        // The URL is passed without the trailing slash that BaseUrl keeps.
        _app = ServerApp.Build(["--urls", BaseUrl.TrimEnd('/')]);
        await _app.StartAsync();
    }

    /// <summary>
    /// InitializeAsync always runs first, so _app is set here.
    /// </summary>
    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>
    /// A fresh shop database with the sample staff, signed in to the tenant API under a slug of its own
    /// (so no client-side cached list of another test is reused).
    /// </summary>
    public string UseShop()
    {
        using (var context = new WorkshopDbContext())
        {
            // Deleting first gives every test an empty shop with just the sample staff, even
            // though the class shares one database file.
            context.Database.EnsureDeleted();
            context.Initialize();
            // Eight random hex characters, so no two tests share a slug.
            var slug = "shop-" + Guid.NewGuid().ToString("N")[..8];
            context.CompanySettings.Add(new CompanySettings { CompanyName = "Lee Auto Works", TenantSlug = slug, TenantOnboardingCode = "ABC123" });
            context.SaveChanges();
            // Set on every call because other tests point TenantRegistry.BaseUrl somewhere else.
            TestConfig.SetAppSetting("TenantRegistry.BaseUrl", BaseUrl);
            return slug;
        }
    }
}
