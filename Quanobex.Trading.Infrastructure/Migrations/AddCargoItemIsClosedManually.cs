/*
 * Adds a required boolean flag column to the CargoItems table in the Trading schema, and drops it
 * again when the migration is rolled back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Quanobex.Trading.Infrastructure.Migrations;

[DbContext(typeof(TradingDbContext))]
[Migration("20260901114336_AddCargoItemIsClosedManually")]
public partial class AddCargoItemIsClosedManually : Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // The column is a non-nullable bit with a default of false, so existing rows are filled
        // with false when it is added.
        migrationBuilder.AddColumn<bool>("IsManuallyClosed", "CargoItems", "bit", default(bool?), null, false, "Trading", false, false);
    }

    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any flag values stored since the migration was applied.
        migrationBuilder.DropColumn("IsManuallyClosed", "CargoItems", "Trading");
    }
}
