using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [Migration("20260731025249_DriverMuteDuration")]
    public partial class DriverMuteDuration : Migration
    {
    }
}
