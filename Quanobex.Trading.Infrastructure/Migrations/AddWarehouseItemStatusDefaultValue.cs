#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260917150136_AddWarehouseItemStatusDefaultValue")]
    public partial class AddWarehouseItemStatusDefaultValue : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
