/*
 * Swaps the delete rule on the foreign key from FinancialTransactions.CargoManifestId to
 * CargoManifests.Id in the Trading schema. Up replaces the SetNull rule with Restrict, and Down
 * puts SetNull back. Each direction drops the constraint and then re-adds it under the same name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <summary>
    /// Changes the FinancialTransaction.CargoManifestId FK so that deleting a referenced
    /// cargo manifest is restricted.
    /// </summary>
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260807203814_LegacyPardarIdsConfiguration")]
    public partial class LegacyPardarIdsConfiguration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint must be dropped first, because adding one under a name that still
            // exists would clash.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions");

            // With Restrict, deleting a cargo manifest that any transaction still references fails
            // instead of changing those transactions.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "CargoManifestId",
                principalSchema: "Trading",
                principalTable: "CargoManifests",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping first again frees the name for the re-created constraint below.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions");

            // With SetNull, deleting a cargo manifest clears CargoManifestId on the transactions
            // that referenced it, and those rows remain.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "CargoManifestId",
                principalSchema: "Trading",
                principalTable: "CargoManifests",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }
    }
}
