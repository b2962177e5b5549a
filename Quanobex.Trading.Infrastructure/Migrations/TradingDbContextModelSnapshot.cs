/*
 * Declares the EF Core model snapshot for TradingDbContext, the ModelSnapshot type that migrations
 * compare against when computing schema changes.
 */
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    internal partial class TradingDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// The constructor takes no arguments and does no work.
        /// </summary>
        public TradingDbContextModelSnapshot()
        {
        }
    }
}
