/*
 * Changes the delete rule of the foreign key from FinancialTransactions.CargoManifestId to
 * CargoManifests.Id. Up drops the cascading constraint and re-adds it with SetNull, so
 * transactions outlive a deleted manifest; Down restores Cascade the same way.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260721195553_UpdatedTransactionsOnDelete")]
    public partial class UpdatedTransactionsOnDelete : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping first frees the constraint name for the re-add below.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions");

            // Deleting a manifest now sets CargoManifestId to null in its transactions, which
            // needs that column to accept null.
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

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Same drop-then-add order as Up, reusing the constraint name.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions");

            // Cascade again deletes every transaction referencing a deleted manifest.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_CargoManifests_CargoManifestId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "CargoManifestId",
                principalSchema: "Trading",
                principalTable: "CargoManifests",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
