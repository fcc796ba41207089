/*
 * Declares PaymentService, an internal class, importing Entity Framework Core and data namespaces.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Data;
using NorveVo.Core.Models;

namespace WorkshopSuite.Core.Services
{
    internal class PaymentService
    {
    }
}
