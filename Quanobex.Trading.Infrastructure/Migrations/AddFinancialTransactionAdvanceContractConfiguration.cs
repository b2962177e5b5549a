/*
 * Moves the link from Trading.FinancialTransactions to AdvanceContracts off the AdvanceContractId1
 * column and onto AdvanceContractId, with its own index and foreign key. Up removes the old key,
 * index and column, then builds the new index and key. Down undoes this in reverse, restoring the
 * old column as empty.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260918155533_AddFinancialTransactionAdvanceContractConfiguration")]
    public partial class AddFinancialTransactionAdvanceContractConfiguration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint depends on the column, so it must be dropped before the index and
            // column below, or the database rejects the drop.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_AdvanceContracts_AdvanceContractId1",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_AdvanceContractId1",
                schema: "Trading",
                table: "FinancialTransactions");

            // Any values stored in AdvanceContractId1 are lost here; Down cannot bring them back.
            migrationBuilder.DropColumn(
                name: "AdvanceContractId1",
                schema: "Trading",
                table: "FinancialTransactions");

            // The index is created before the foreign key on the same column, so lookups from a
            // contract to its transactions don't scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_AdvanceContractId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "AdvanceContractId");

            // Restrict makes deleting an AdvanceContracts row fail while any transaction still
            // points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_AdvanceContracts_AdvanceContractId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "AdvanceContractId",
                principalSchema: "Trading",
                principalTable: "AdvanceContracts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Steps run in the reverse order of Up so that each object is dropped only after nothing
        /// depends on it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_AdvanceContracts_AdvanceContractId",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_AdvanceContractId",
                schema: "Trading",
                table: "FinancialTransactions");

            // The column comes back nullable, so existing rows can take it with no default; every
            // row holds null afterwards.
            migrationBuilder.AddColumn<int>(
                name: "AdvanceContractId1",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_AdvanceContractId1",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "AdvanceContractId1");

            // NoAction keeps the old delete rule.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_AdvanceContracts_AdvanceContractId1",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "AdvanceContractId1",
                principalSchema: "Trading",
                principalTable: "AdvanceContracts",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
