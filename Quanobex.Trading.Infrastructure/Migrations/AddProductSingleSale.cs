/*
 * Entity Framework Core migration that adds a required boolean column IsSingleSaleDefault to the
 * Trading.Products table, and removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260724204744_AddProductSingleSale")]
    public partial class AddProductSingleSale : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of false fills every existing product row
            // and lets the column be added to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "IsSingleSaleDefault",
                schema: "Trading",
                table: "Products",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored IsSingleSaleDefault value.
            migrationBuilder.DropColumn(
                name: "IsSingleSaleDefault",
                schema: "Trading",
                table: "Products");
        }
    }
}
