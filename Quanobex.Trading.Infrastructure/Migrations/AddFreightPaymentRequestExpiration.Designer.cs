using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Quanobex.Shared.Kernel.Multitenancy;
using Quanobex.Shared.Kernel.VersionCheck;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260921005306_AddFreightPaymentRequestExpiration")]
    partial class AddFreightPaymentRequestExpiration
    {
    }
}
