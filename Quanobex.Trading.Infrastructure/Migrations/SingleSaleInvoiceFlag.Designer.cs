using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260726213245_SingleSaleInvoiceFlag")]
    public partial class SingleSaleInvoiceFlag : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsSingleSale",
                schema: "Trading",
                table: "SalesInvoices",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransferItems_NewCargoItemId",
                schema: "Trading",
                table: "LocationTransferItems",
                column: "NewCargoItemId");

            migrationBuilder.AddForeignKey(
                name: "FK_LocationTransferItems_CargoItems_NewCargoItemId",
                schema: "Trading",
                table: "LocationTransferItems",
                column: "NewCargoItemId",
                principalSchema: "Trading",
                principalTable: "CargoItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransferItems_CargoItems_NewCargoItemId",
                schema: "Trading",
                table: "LocationTransferItems");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransferItems_NewCargoItemId",
                schema: "Trading",
                table: "LocationTransferItems");

            migrationBuilder.DropColumn(
                name: "IsSingleSale",
                schema: "Trading",
                table: "SalesInvoices");
        }
    }
}
