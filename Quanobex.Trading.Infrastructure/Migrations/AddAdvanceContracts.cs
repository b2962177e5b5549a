/*
 * Rollback that drops the Trading schema's AdvanceContracts table and the AdvanceContractId
 * columns on WarehouseIssues and FinancialTransactions.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Quanobex.Trading.Infrastructure.Migrations;

public partial class AddAdvanceContracts : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("AdvanceContracts", "Trading");
        // Dropping these columns deletes their stored values.
        migrationBuilder.DropColumn("AdvanceContractId", "WarehouseIssues", "Trading");
        migrationBuilder.DropColumn("AdvanceContractId", "FinancialTransactions", "Trading");
    }
}
