/*
 * Adds a required boolean AllowFreightPayment column to the Trading.Drivers table, and Down drops
 * it again so the migration can be rolled back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260922220958_AddDriverAllowFreightPayment")]
    public partial class AddDriverAllowFreightPayment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills every existing driver row, which lets a non-nullable bit
            // column be added to a table that already holds data.
            migrationBuilder.AddColumn<bool>(
                name: "AllowFreightPayment",
                schema: "Trading",
                table: "Drivers",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so running Up again resets every
            // driver to false.
            migrationBuilder.DropColumn(
                name: "AllowFreightPayment",
                schema: "Trading",
                table: "Drivers");
        }
    }
}
