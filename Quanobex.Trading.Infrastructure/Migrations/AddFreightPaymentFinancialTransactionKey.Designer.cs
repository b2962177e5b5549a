using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddFreightPaymentFinancialTransactionKey : Migration
    {
    }
}
