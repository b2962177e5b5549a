/*
 * Adds a nullable DriverIban text column to the Trading.CargoManifests table as an EF Core
 * migration for TradingDbContext, and removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260920194316_AddCargoManifestDriverIban")]
    public partial class AddCargoManifestDriverIban : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing manifest rows stay valid with no value, and capped at 50
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "DriverIban",
                schema: "Trading",
                table: "CargoManifests",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up; any stored DriverIban values are lost when the column is dropped.
            migrationBuilder.DropColumn(
                name: "DriverIban",
                schema: "Trading",
                table: "CargoManifests");
        }
    }
}
