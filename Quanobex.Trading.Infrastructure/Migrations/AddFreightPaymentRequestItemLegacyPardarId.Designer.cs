#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations;

/// <inheritdoc />
public partial class AddFreightPaymentRequestItemLegacyPardarId : Microsoft.EntityFrameworkCore.Migrations.Migration
{
}
