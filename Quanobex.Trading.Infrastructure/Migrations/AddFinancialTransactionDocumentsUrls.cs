/*
 * Schema migration that adds a nullable text column for document URLs to the
 * Trading.FinancialTransactions table in Up and removes it again in Down, so the two methods must
 * stay mirror images.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260906094859_AddFinancialTransactionDocumentsUrls")]
    public partial class AddFinancialTransactionDocumentsUrls : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows simply get NULL and no default value is needed; maxLength
            // 2000 matches the nvarchar(2000) type.
            migrationBuilder.AddColumn<string>(
                name: "DocumentUrls",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "nvarchar(2000)",
                maxLength: 2000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column together with any URLs already stored in it.
            migrationBuilder.DropColumn(
                name: "DocumentUrls",
                schema: "Trading",
                table: "FinancialTransactions");
        }
    }
}
