/*
 * Schema migration that adds two nullable integer columns, LegacyPardarId2 and LegacyPardarId3, to
 * the Trading.FinancialTransactions table and removes them again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(
        typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260807192801_LegacyPardarIds")]
    public partial class LegacyPardarIds : Migration
    {
        /// <summary>
        /// Both columns are nullable, so existing rows stay valid with NULL in the new columns and
        /// no default value is needed.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "LegacyPardarId2",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "LegacyPardarId3",
                schema: "Trading",
                table: "FinancialTransactions",
                type: "int",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up by dropping the same two columns, so any values stored in them are lost on
        /// rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LegacyPardarId2",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropColumn(
                name: "LegacyPardarId3",
                schema: "Trading",
                table: "FinancialTransactions");
        }
    }
}
