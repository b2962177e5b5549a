using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260907072118_AddFinancialTransactionChequeIssuerInfo")]
    public partial class AddFinancialTransactionChequeIssuerInfo : Migration
    {
    }
}
