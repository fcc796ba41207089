// Stand-in for the servers the NorveVo desktop calls: the local web server
// (http://localhost:5050/api/), the tenant API, the tenant registry and the SignalR hub.
// Data endpoints work on the Core library's WorkshopDbContext (the desktop's database file).
// Sign-in is a plain stand-in; the registry, a licence server, always refuses.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using NorveVo.Core.Data;
using WorkshopSuite.Core.Services;

namespace WorkshopServer;

public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<TokenStore>();
        builder.Services.AddSingleton(builder.Configuration.GetSection("Sms").Get<SMSSettings>() ?? new SMSSettings());

        var app = builder.Build();
        using (var context = new WorkshopDbContext())
        {
            context.Initialize();
        }

        app.MapHub<WorkshopHub>("/workshophub");

        var api = app.MapGroup("/api");
        var tenant = api.MapGroup(string.Empty).AddEndpointFilter(RequireToken);

        // Shared with the local web server, which takes no token
        LocalServerEndpoints.Map(api);
        RegistryEndpoints.Map(api);
        AuthEndpoints.Map(api, tenant);

        DashboardEndpoints.Map(tenant);
        IntakeEndpoints.Map(tenant);
        WorkOrderEndpoints.Map(tenant);
        CustomerEndpoints.Map(tenant);
        VehicleEndpoints.Map(tenant);
        InventoryEndpoints.Map(tenant);
        InvoiceEndpoints.Map(tenant);
        ReportEndpoints.Map(tenant);
        StaffEndpoints.Map(tenant);
        return app;
    }

    private static async ValueTask<object?> RequireToken(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        var tokens = context.HttpContext.RequestServices.GetRequiredService<TokenStore>();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !tokens.IsValid(header["Bearer ".Length..].Trim()))
        {
            return Results.Unauthorized();
        }

        return await next(context);
    }
}

/// <summary>Access tokens handed out by the tenant-code sign-in stand-in.</summary>
public sealed class TokenStore
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _tokens = new();

    public (string Token, DateTimeOffset ExpiresAt) Issue()
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTimeOffset.UtcNow.AddHours(8);
        _tokens[token] = expiresAt;
        return (token, expiresAt);
    }

    public bool IsValid(string token) => _tokens.TryGetValue(token, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow;
}
