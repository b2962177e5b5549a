/*
 * Adds a nullable ChequeIssuerNationalCode column of up to 20 characters to the
 * Trading.FinancialTransactions table, and removes it again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260907072118_AddFinancialTransactionChequeIssuerInfo")]
    public partial class AddFinancialTransactionChequeIssuerInfo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows keep a null value and need no default; the
            // type nvarchar(20) and maxLength set the same 20-character limit.
            migrationBuilder.AddColumn<string>(
                name: "ChequeIssuerNationalCode",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses any stored codes, so rolling back and then reapplying
            // leaves every row null.
            migrationBuilder.DropColumn(
                name: "ChequeIssuerNationalCode",
                schema: "Trading",
                table: "FinancialTransactions");
        }
    }
}
