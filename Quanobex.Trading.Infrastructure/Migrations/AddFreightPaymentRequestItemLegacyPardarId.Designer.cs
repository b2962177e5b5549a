#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260921022034_AddFreightPaymentRequestItemLegacyPardarId")]
public partial class AddFreightPaymentRequestItemLegacyPardarId : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
