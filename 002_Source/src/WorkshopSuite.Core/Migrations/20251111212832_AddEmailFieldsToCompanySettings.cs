/*
 * An Entity Framework Core migration whose upgrade step leaves the database schema unchanged.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WorkshopSuite.Core.Migrations
{
    /// <inheritdoc />
    public partial class AddEmailFieldsToCompanySettings : Migration
    {
        /// <summary>
        /// Applying it only adds its entry to the migrations history.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder) { }
    }
}
