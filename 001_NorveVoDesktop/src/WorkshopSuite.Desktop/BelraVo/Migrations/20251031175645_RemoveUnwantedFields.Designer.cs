using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using QuestPDF.Infrastructure;
using NorveVo.Core.Data;

#nullable disable

namespace WorkshopSuite.Migrations
{
    [DbContext(typeof(WorkshopDbContext))]
    [Migration("20251031175645_RemoveUnwantedFields")]
    public partial class RemoveUnwantedFields : Migration
    {
    }
}
