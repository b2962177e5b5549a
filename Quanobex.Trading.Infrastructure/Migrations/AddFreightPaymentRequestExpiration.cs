/*
 * Adds a nullable ExpireAt date-time column to the Trading.FreightPaymentRequests table when
 * applied, and drops it again when rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260921005306_AddFreightPaymentRequestExpiration")]
    public partial class AddFreightPaymentRequestExpiration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Making the column nullable lets existing rows stay valid without a default value, so
            // each of them holds NULL after the upgrade.
            migrationBuilder.AddColumn<DateTime>(
                name: "ExpireAt",
                schema: "Trading",
                table: "FreightPaymentRequests",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored ExpireAt value, and running Up again brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "ExpireAt",
                schema: "Trading",
                table: "FreightPaymentRequests");
        }
    }
}
