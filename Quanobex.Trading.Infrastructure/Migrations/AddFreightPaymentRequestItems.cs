/*
 * Reverses a schema change in the "Trading" schema by dropping the FreightPaymentRequestItems
 * table and removing one column each from ShipperSources and FreightPaymentRequests.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260920232620_AddFreightPaymentRequestItems")]
    public partial class AddFreightPaymentRequestItems : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored item row, so rolling back loses that data
            // for good.
            migrationBuilder.DropTable(
                name: "FreightPaymentRequestItems",
                schema: "Trading");

            // Any AllowFreightPayment values stored per shipper source are discarded with the
            // column.
            migrationBuilder.DropColumn(
                name: "AllowFreightPayment",
                schema: "Trading",
                table: "ShipperSources");

            // Existing PublicToken values are lost when this column is removed.
            migrationBuilder.DropColumn(
                name: "PublicToken",
                schema: "Trading",
                table: "FreightPaymentRequests");
        }
    }
}
