using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260921123858_RemoveFreightPaymentRequestLegacyPardars")]
    public partial class RemoveFreightPaymentRequestLegacyPardars : Migration
    {
    }
}
