/*
 * Undoes a schema change in the Trading schema: it drops a foreign key and its index on
 * CargoItems, three tables, and several columns, mostly LocationId columns. Entity Framework Core
 * runs Down when this migration is rolled back, and the calls execute in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    public partial class AddLocationTransferFinalizedAt : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped first because a database may refuse to drop the ProductId
            // index below while a constraint still uses it.
            migrationBuilder.DropForeignKey(
                name: "FK_CargoItems_Products_ProductId",
                table: "CargoItems",
                schema: "Trading");

            // Dropping these tables deletes every row they hold.
            migrationBuilder.DropTable(
                name: "LocationSourceGroups",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "LocationTransferItems",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "LocationTransfers",
                schema: "Trading");

            migrationBuilder.DropIndex(
                name: "IX_CargoItems_ProductId",
                table: "CargoItems",
                schema: "Trading");

            // Each column drop discards that column's stored values in every row of its table.
            migrationBuilder.DropColumn(
                name: "LocationId",
                table: "WarehouseIssues",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "LocationId",
                table: "SalesInvoices",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "AllowNegativeInventory",
                table: "Products",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "LocationId",
                table: "FinancialTransactions",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "CargoDate",
                table: "CargoManifests",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "LocationId",
                table: "CargoManifests",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "LocationId",
                table: "CargoItems",
                schema: "Trading");

            // After this final drop, none of the six tables that had a LocationId column removed
            // here still has one.
            migrationBuilder.DropColumn(
                name: "LocationId",
                table: "CargoDispatches",
                schema: "Trading");
        }
    }
}
