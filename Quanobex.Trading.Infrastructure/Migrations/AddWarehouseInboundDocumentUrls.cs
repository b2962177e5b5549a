/*
 * Adds a required text column, DocumentUrls, to the Trading.WarehouseInbounds table, and removes
 * it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260915200040_AddWarehouseInboundDocumentUrls")]
    public partial class AddWarehouseInboundDocumentUrls : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value for the column to be
            // added; each is filled with the default text [], and the same default applies to
            // later inserts that omit the column.
            migrationBuilder.AddColumn<string>(
                name: "DocumentUrls",
                schema: "Trading",
                table: "WarehouseInbounds",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "[]");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "DocumentUrls",
                schema: "Trading",
                table: "WarehouseInbounds");
        }
    }
}
