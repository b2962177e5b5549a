using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations;

public partial class AddFinancialTransactionAdvanceContractConfiguration : Migration
{
}
