#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260906114351_UpdateChequeStatusToEnum")]
    public partial class UpdateChequeStatusToEnum : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
