/*
 * Adds a non-nullable int ControlMethod column to the Trading.Products and Trading.CargoItems
 * tables, and Down drops both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260822093236_AddProductControlMethod")]
    public partial class AddProductControlMethod : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, every existing product row is filled with the
            // default value 1 when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "ControlMethod",
                table: "Products",
                type: "int",
                nullable: false,
                defaultValue: 1,
                schema: "Trading");

            // Existing cargo item rows also receive 1, so rows in both tables start with the same
            // value.
            migrationBuilder.AddColumn<int>(
                name: "ControlMethod",
                table: "CargoItems",
                type: "int",
                nullable: false,
                defaultValue: 1,
                schema: "Trading");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored ControlMethod values, and running Up again
            // resets existing rows to 1.
            migrationBuilder.DropColumn(
                name: "ControlMethod",
                table: "Products",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "ControlMethod",
                table: "CargoItems",
                schema: "Trading");
        }
    }
}
