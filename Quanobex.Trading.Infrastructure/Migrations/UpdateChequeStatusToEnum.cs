/*
 * Replaces the boolean cheque flag on Trading.FinancialTransactions with a nullable integer
 * ChequeStatus column. Down reverses the swap, and no row values are carried across in either
 * direction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260906114351_UpdateChequeStatusToEnum")]
    public partial class UpdateChequeStatusToEnum : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping first discards every stored IsChequePassed value rather than converting it.
            migrationBuilder.DropColumn(
                name: "IsChequePassed",
                schema: "Trading",
                table: "FinancialTransactions");

            // With no default, existing rows start with ChequeStatus null.
            migrationBuilder.AddColumn<int>(
                name: "ChequeStatus",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any ChequeStatus values written since Up.
            migrationBuilder.DropColumn(
                name: "ChequeStatus",
                schema: "Trading",
                table: "FinancialTransactions");

            // The restored bit column comes back null for every row.
            migrationBuilder.AddColumn<bool>(
                name: "IsChequePassed",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "bit",
                nullable: true);
        }
    }
}
