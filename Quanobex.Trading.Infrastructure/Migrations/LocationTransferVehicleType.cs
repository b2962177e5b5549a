/*
 * Adds an optional vehicle-type reference to Trading.LocationTransfers: Up creates a nullable int
 * column, indexes it and ties it to Trading.VehicleTypes.Id, while Down removes the foreign key,
 * index and column in reverse order so each dependency is gone before what it rests on.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260731090815_LocationTransferVehicleType")]
    public partial class LocationTransferVehicleType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so rows already in the table stay valid with no value and need no default.
            migrationBuilder.AddColumn<int>(
                name: "VehicleTypeId",
                schema: "Trading",
                table: "LocationTransfers",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_LocationTransfers_VehicleTypeId",
                schema: "Trading",
                table: "LocationTransfers",
                column: "VehicleTypeId");

            // Restrict makes deleting a vehicle type fail while any transfer still references it.
            migrationBuilder.AddForeignKey(
                name: "FK_LocationTransfers_VehicleTypes_VehicleTypeId",
                schema: "Trading",
                table: "LocationTransfers",
                column: "VehicleTypeId",
                principalSchema: "Trading",
                principalTable: "VehicleTypes",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because the column cannot be dropped while a foreign key
            // uses it.
            migrationBuilder.DropForeignKey(
                name: "FK_LocationTransfers_VehicleTypes_VehicleTypeId",
                schema: "Trading",
                table: "LocationTransfers");

            migrationBuilder.DropIndex(
                name: "IX_LocationTransfers_VehicleTypeId",
                schema: "Trading",
                table: "LocationTransfers");

            // Dropping the column discards any vehicle types recorded on transfers.
            migrationBuilder.DropColumn(
                name: "VehicleTypeId",
                schema: "Trading",
                table: "LocationTransfers");
        }
    }
}
