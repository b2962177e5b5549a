/*
 * Adds a nullable AdvanceContractId1 column to Trading.FinancialTransactions, indexes it and ties
 * it by foreign key to AdvanceContracts.Id; Down removes the three in reverse order, so no object
 * is dropped while another still depends on it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260917233309_AddFinancialTransactionAdvanceContract")]
    public partial class AddFinancialTransactionAdvanceContract : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take NULL and need no default value.
            migrationBuilder.AddColumn<int>(name: "AdvanceContractId1", table: "FinancialTransactions", type: "int", nullable: true, schema: "Trading");

            // The index serves lookups and joins by this column, such as finding the transactions
            // of one contract.
            migrationBuilder.CreateIndex(name: "IX_FinancialTransactions_AdvanceContractId1", table: "FinancialTransactions", column: "AdvanceContractId1", schema: "Trading");

            // NoAction makes the database reject deleting an advance contract still referenced
            // here, instead of cascading or clearing the column.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_AdvanceContracts_AdvanceContractId1",
                table: "FinancialTransactions",
                column: "AdvanceContractId1",
                principalTable: "AdvanceContracts",
                schema: "Trading",
                principalSchema: "Trading",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(name: "FK_FinancialTransactions_AdvanceContracts_AdvanceContractId1", table: "FinancialTransactions", schema: "Trading");
            migrationBuilder.DropIndex(name: "IX_FinancialTransactions_AdvanceContractId1", table: "FinancialTransactions", schema: "Trading");
            migrationBuilder.DropColumn(name: "AdvanceContractId1", table: "FinancialTransactions", schema: "Trading");
        }
    }
}
