/*
 * Entity Framework Core migration that adds four integer columns to tables in the Trading schema
 * and drops them again on rollback. Up and Down touch the same four columns, so reverting and then
 * reapplying restores the schema but not the values stored in those columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260915223305_AddWarehouseInboundLegacyIds")]
    public partial class AddWarehouseInboundLegacyIds : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so every existing warehouse item row receives 0
            // when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "LegacyId",
                schema: "Trading",
                table: "WarehouseItems",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable with no default, so existing issue rows hold null here until a value is
            // set.
            migrationBuilder.AddColumn<int>(
                name: "LegacyPardarId",
                schema: "Trading",
                table: "WarehouseIssues",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "LegacyMizanId",
                schema: "Trading",
                table: "WarehouseIssueItems",
                type: "int",
                nullable: true);

            // Also nullable, so existing inbound item rows start as null.
            migrationBuilder.AddColumn<int>(
                name: "LegacyBarnamehId",
                schema: "Trading",
                table: "WarehouseInboundItems",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values; reapplying Up fills the column with 0 again,
            // not the earlier ids.
            migrationBuilder.DropColumn(
                name: "LegacyId",
                schema: "Trading",
                table: "WarehouseItems");

            migrationBuilder.DropColumn(
                name: "LegacyPardarId",
                schema: "Trading",
                table: "WarehouseIssues");

            migrationBuilder.DropColumn(
                name: "LegacyMizanId",
                schema: "Trading",
                table: "WarehouseIssueItems");

            migrationBuilder.DropColumn(
                name: "LegacyBarnamehId",
                schema: "Trading",
                table: "WarehouseInboundItems");
        }
    }
}
