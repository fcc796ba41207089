/*
 * Declares InvoiceService, an internal class in the Core services namespace.
 */
namespace WorkshopSuite.Core.Services
{
    internal class InvoiceService
    {
    }
}
