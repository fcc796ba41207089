/*
 * A plain exception that carries a message and adds nothing else.
 */
namespace WorkshopSuite.Services;

public class TenantApiException : Exception
{
    public TenantApiException(string message) : base(message)
    {
    }
}
