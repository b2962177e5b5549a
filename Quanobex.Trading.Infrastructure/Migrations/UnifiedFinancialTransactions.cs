using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#region Auto-generated EF Core migration: UnifiedFinancialTransactions

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260615104925_UnifiedFinancialTransactions")]
    public partial class UnifiedFinancialTransactions : Migration
    {
    }
}
#endregion
