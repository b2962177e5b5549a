/*
 * Adds a nullable integer column DefaultContractType to the Trading.Shippers table when applied,
 * and removes it when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [Migration("20260925134115_AddShipperDefaultContract")]
    public partial class AddShipperDefaultContract : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing shipper rows take NULL and no default value
            // is required.
            migrationBuilder.AddColumn<int>(
                name: "DefaultContractType",
                schema: "Trading",
                table: "Shippers",
                type: "int",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any values stored in it.
            migrationBuilder.DropColumn(
                name: "DefaultContractType",
                schema: "Trading",
                table: "Shippers");
        }
    }
}
