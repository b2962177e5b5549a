/*
 * Adds a nullable FreightPaymentRequestId column to Trading.FinancialTransactions, indexes it and
 * ties it by foreign key to FreightPaymentRequests.Id, so a transaction can point at one freight
 * payment request. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260820003411_AddFreightPaymentFinancialTransactionKey")]
    public partial class AddFreightPaymentFinancialTransactionKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value and transactions without a freight payment
            // request keep null.
            migrationBuilder.AddColumn<int>(
                name: "FreightPaymentRequestId",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "int",
                nullable: true);

            // Indexes the new key for joins and lookups from a request to its transactions.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_FreightPaymentRequestId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "FreightPaymentRequestId");

            // Restrict makes deleting a referenced FreightPaymentRequests row fail rather than
            // cascade to, or null out, its transactions.
            migrationBuilder.AddForeignKey(
                name: "FK_FinancialTransactions_FreightPaymentRequests_FreightPaymentRequestId",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "FreightPaymentRequestId",
                principalSchema: "Trading",
                principalTable: "FreightPaymentRequests",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and index go first so nothing still refers to the column when it is
            // dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_FinancialTransactions_FreightPaymentRequests_FreightPaymentRequestId",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_FreightPaymentRequestId",
                schema: "Trading",
                table: "FinancialTransactions");

            // Any stored links to freight payment requests are lost with the column.
            migrationBuilder.DropColumn(
                name: "FreightPaymentRequestId",
                schema: "Trading",
                table: "FinancialTransactions");
        }
    }
}
