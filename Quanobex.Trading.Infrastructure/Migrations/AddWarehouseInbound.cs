/*
 * Reverts a schema change in the Trading schema. Down removes two foreign keys, two tables, two
 * indexes and six columns from the warehouse item, issue and issue-item tables. The steps run in
 * dependency order: constraints first, then tables, then indexes, then columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddWarehouseInbound : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This constraint points from WarehouseIssueItems into WarehouseInboundItems, so it
            // must be dropped before that table is, or the database rejects the table drop.
            migrationBuilder.DropForeignKey(
                name: "FK_WarehouseIssueItems_WarehouseInboundItems_WarehouseInboundItemId",
                schema: "Trading",
                table: "WarehouseIssueItems");

            migrationBuilder.DropForeignKey(
                name: "FK_WarehouseItems_ShipperSources_DefaultSourceId",
                schema: "Trading",
                table: "WarehouseItems");

            // This table can be dropped only now that its incoming foreign key is gone.
            migrationBuilder.DropTable(
                name: "WarehouseInboundItems",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "WarehouseInbounds",
                schema: "Trading");

            // Indexes are removed before the columns they cover, because some databases refuse to
            // drop an indexed column.
            migrationBuilder.DropIndex(
                name: "IX_WarehouseItems_DefaultSourceId",
                schema: "Trading",
                table: "WarehouseItems");

            migrationBuilder.DropIndex(
                name: "IX_WarehouseIssueItems_WarehouseInboundItemId",
                schema: "Trading",
                table: "WarehouseIssueItems");

            migrationBuilder.DropColumn(
                name: "DefaultSourceId",
                schema: "Trading",
                table: "WarehouseItems");

            migrationBuilder.DropColumn(
                name: "IsSyncedToLegacy",
                schema: "Trading",
                table: "WarehouseIssues");

            migrationBuilder.DropColumn(
                name: "SyncedAt",
                schema: "Trading",
                table: "WarehouseIssues");

            migrationBuilder.DropColumn(
                name: "LineTotal",
                schema: "Trading",
                table: "WarehouseIssueItems");

            migrationBuilder.DropColumn(
                name: "Price",
                schema: "Trading",
                table: "WarehouseIssueItems");

            // This column sits under the first foreign key and the second index, so it can only be
            // dropped after both are gone.
            migrationBuilder.DropColumn(
                name: "WarehouseInboundItemId",
                schema: "Trading",
                table: "WarehouseIssueItems");
        }
    }
}
