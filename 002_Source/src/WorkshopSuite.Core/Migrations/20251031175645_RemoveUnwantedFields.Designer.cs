using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NorveVo.Core.Data;

#nullable disable

namespace WorkshopSuite.Migrations
{
    [DbContext(typeof(WorkshopDbContext))]
    [Migration("20251031175645_RemoveUnwantedFields")]
    public partial class RemoveUnwantedFields : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
