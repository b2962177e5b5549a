/*
 * Undoes the grading-options schema change in the Trading schema by dropping three tables, then
 * removing one column from CargoManifests and one from CargoItemGradings; the dropped data is not
 * kept.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddManifestGradingOptions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable deletes the table together with all its rows.
            migrationBuilder.DropTable(
                name: "CargoItemGradingDetails",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "ProductGradingOptions",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "ProductGradingParameters",
                schema: "Trading");

            // Dropping these columns discards any stored URLs and calculated scores.
            migrationBuilder.DropColumn(
                name: "GradingDocumentUrls",
                schema: "Trading",
                table: "CargoManifests");

            migrationBuilder.DropColumn(
                name: "CalculatedScore",
                schema: "Trading",
                table: "CargoItemGradings");
        }
    }
}
