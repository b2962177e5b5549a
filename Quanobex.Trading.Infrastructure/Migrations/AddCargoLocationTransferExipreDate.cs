/*
 * Entity Framework Core migration that adds a nullable ExpireAt datetime2 column to the
 * Trading.LocationTransfers table, and removes that column again when the migration is rolled
 * back.
 */
using System;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260822153520_AddCargoLocationTransferExipreDate")]
    /// <inheritdoc />
    public partial class AddCargoLocationTransferExipreDate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing transfer rows stay valid without a default value and read as
            // null until an expiry is set.
            migrationBuilder.AddColumn<DateTime>(
                name: "ExpireAt",
                schema: "Trading",
                table: "LocationTransfers",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored expiry values, so rolling back loses that
            // data.
            migrationBuilder.DropColumn(
                name: "ExpireAt",
                schema: "Trading",
                table: "LocationTransfers");
        }
    }
}
