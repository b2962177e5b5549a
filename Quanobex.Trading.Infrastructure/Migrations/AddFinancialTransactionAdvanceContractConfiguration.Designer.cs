using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
[Migration("20260918155533_AddFinancialTransactionAdvanceContractConfiguration")]
public partial class AddFinancialTransactionAdvanceContractConfiguration : Migration
{
}
