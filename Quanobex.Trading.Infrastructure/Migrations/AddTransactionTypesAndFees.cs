/*
 * Reverts schema changes in the Trading schema. It removes the BankTransactionFeeRules and
 * TransactionTypes tables, detaches FinancialTransactions from transaction types and drops its fee
 * and type columns, and drops Status, FinalizedAt and ExpireAt from CargoManifests. Steps run in
 * the order written, so each dependent object is removed before the object it depends on.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddTransactionTypesAndFees : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because TransactionTypes cannot be dropped while
            // FinancialTransactions still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_TransactionTypes_TransactionTypeId",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropTable(
                name: "BankTransactionFeeRules",
                schema: "Trading");

            migrationBuilder.DropTable(
                name: "TransactionTypes",
                schema: "Trading");

            // The index is removed before the TransactionTypeId column it covers.
            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_TransactionTypeId",
                schema: "Trading",
                table: "FinancialTransactions");

            // Dropping a column discards its stored values, so fee amounts and type links are lost
            // on rollback.
            migrationBuilder.DropColumn(
                name: "FeeAmount",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropColumn(
                name: "TransactionTypeId",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropColumn(
                name: "ExpireAt",
                schema: "Trading",
                table: "CargoManifests");

            migrationBuilder.DropColumn(
                name: "FinalizedAt",
                schema: "Trading",
                table: "CargoManifests");

            migrationBuilder.DropColumn(
                name: "Status",
                schema: "Trading",
                table: "CargoManifests");
        }
    }
}
