using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260827215135_AddProductShowInOpenInventoryPrint")]
    public partial class AddProductShowInOpenInventoryPrint : Migration
    {
        /// <summary>
        /// Entity Framework Core migration that adds a required boolean ShowInOpenInventory column
        /// to Trading.Products and drops it on rollback.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column needs a value for rows that already exist, so defaultValue
            // true fills them, leaving every stored product flagged true.
            migrationBuilder.AddColumn<bool>(
                name: "ShowInOpenInventory",
                schema: "Trading",
                table: "Products",
                type: "bit",
                nullable: false,
                defaultValue: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored flag, so applying Up again sets all
            // products back to true.
            migrationBuilder.DropColumn(
                name: "ShowInOpenInventory",
                schema: "Trading",
                table: "Products");
        }
    }
}
