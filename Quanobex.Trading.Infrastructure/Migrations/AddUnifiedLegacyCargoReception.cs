/*
 * Adds a nullable integer MasterProductId column to Trading.CargoManifests, indexes it and ties it
 * to Trading.Products.Id through a foreign key. Down undoes those three steps in reverse order.
 */
#nullable disable
#pragma warning disable SQL003

using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    /// <remarks>
    /// Unified Cargo Reception Migration — adds <c>CargoManifests.MasterProductId</c>
    /// as a nullable foreign key to <c>Products</c> for structured product identity.
    /// </remarks>
    [DbContext(typeof(global::Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [Migration("20261021002423_AddUnifiedLegacyCargoReception")]
    public partial class AddUnifiedLegacyCargoReception : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing manifest rows stay valid and hold NULL until a product is
            // assigned.
            migrationBuilder.AddColumn<int>(
                name: "MasterProductId",
                schema: "Trading",
                table: "CargoManifests",
                type: "int",
                nullable: true);

            // Gives the new foreign key column its own index for joins and lookups by product.
            migrationBuilder.CreateIndex(
                name: "IX_CargoManifests_MasterProductId",
                schema: "Trading",
                table: "CargoManifests",
                column: "MasterProductId");

            // Restrict makes deleting a product fail while any manifest still references it. NULL
            // values are not checked against Products.
            migrationBuilder.AddForeignKey(
                name: "FK_CargoManifests_Products_MasterProductId",
                schema: "Trading",
                table: "CargoManifests",
                column: "MasterProductId",
                principalSchema: "Trading",
                principalTable: "Products",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, then the index, then the column. Each name must match
            // the one used in Up exactly.
            migrationBuilder.DropForeignKey(
                name: "FK_CargoManifests_Products_MasterProductId",
                schema: "Trading",
                table: "CargoManifests");

            migrationBuilder.DropIndex(
                name: "IX_CargoManifests_MasterProductId",
                schema: "Trading",
                table: "CargoManifests");

            // Dropping the column discards every stored product link, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "MasterProductId",
                schema: "Trading",
                table: "CargoManifests");
        }
    }
}
