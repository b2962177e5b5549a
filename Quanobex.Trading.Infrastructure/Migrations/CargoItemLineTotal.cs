/*
 * Adds a nullable LineTotal decimal column to the Trading.CargoItems table when migrating up, and
 * removes it when rolling back, so Down exactly reverses Up.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

#pragma warning disable MA0048, VSTHRD010

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260815021354_CargoItemLineTotal")]
    public partial class CargoItemLineTotal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing rows get NULL instead of needing a default; decimal(18,2)
            // keeps two decimal places and at most 16 integer digits.
            migrationBuilder.AddColumn<decimal>(
                name: "LineTotal",
                schema: "Trading",
                table: "CargoItems",
                type: "decimal(18,2)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored line total.
            migrationBuilder.DropColumn(
                name: "LineTotal",
                schema: "Trading",
                table: "CargoItems");
        }
    }
}
