/*
 * An EF Core migration tied to TradingDbContext whose Up and Down run no schema operations, so
 * applying or reverting it changes only the migrations history.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Quanobex.Trading.Infrastructure.Data.TradingDbContext))]
    [Migration("20260715104445_AddGradingAutoPricing")]
    public partial class AddGradingAutoPricing : Migration
    {
        /// <summary>
        /// An empty public parameterless constructor, which EF Core uses to create the migration.
        /// </summary>
        public AddGradingAutoPricing()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
