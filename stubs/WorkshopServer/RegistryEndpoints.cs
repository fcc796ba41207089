// Stand-in for the tenant registry, a licence server: it always refuses. Every slug is answered
// as a suspended tenant with an unpaid billing status, so verification fails and a cloud-mode
// start is suspended. Nothing makes it answer active.
namespace WorkshopServer;

internal static class RegistryEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/tenants/resolve", (string slug) => Results.Ok(new
        {
            tenantId = Guid.Empty,
            slug,
            displayName = slug,
            companyName = slug,
            status = "Suspended",
            billingStatus = "Unpaid",
            storageMode = "Local"
        }));
    }
}
