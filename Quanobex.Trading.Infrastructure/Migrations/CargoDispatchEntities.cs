/*
 * Reverts a schema migration by dropping three cargo dispatch tables from the Trading schema, one
 * at a time in the order shown.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class CargoDispatchEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Pallets and items are dropped before CargoDispatches, so any foreign keys they hold
            // to it are gone first.
            migrationBuilder.DropTable(
                name: "CargoDispatchPallets",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "CargoDispatchItems",
                schema: "Trading");

            // Dropped last, after the other two tables are removed.
            migrationBuilder.DropTable(
                name: "CargoDispatches",
                schema: "Trading");
        }
    }
}
