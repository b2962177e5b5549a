/*
 * Adds four columns through an Entity Framework Core migration: a non-null bit flag, a non-null
 * int and a nullable datetime2 on Trading.FreightPaymentRequests, plus a nullable int on
 * Trading.FreightPaymentRequestItems. Down drops the same four columns, so rolling back and
 * reapplying restores the schema but not any values stored meanwhile.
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
    [Migration("20260921022034_AddFreightPaymentRequestItemLegacyPardarId")]
    public partial class AddFreightPaymentRequestItemLegacyPardarId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable and the table may already hold rows, so defaultValue
            // false fills every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "IsSyncedToLegacy",
                schema: "Trading",
                table: "FreightPaymentRequests",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Existing rows receive 0, which may not match any real location, so code reading
            // older requests can see LocationId 0.
            migrationBuilder.AddColumn<int>(
                name: "LocationId",
                schema: "Trading",
                table: "FreightPaymentRequests",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing rows simply get NULL and no default is required.
            migrationBuilder.AddColumn<DateTime>(
                name: "SyncedAt",
                schema: "Trading",
                table: "FreightPaymentRequests",
                type: "datetime2",
                nullable: true);

            // Also nullable, so existing items keep NULL until a value is written.
            migrationBuilder.AddColumn<int>(
                name: "LegacyPardarId",
                schema: "Trading",
                table: "FreightPaymentRequestItems",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the stored flag values; reapplying Up resets them to false.
            migrationBuilder.DropColumn(
                name: "IsSyncedToLegacy",
                schema: "Trading",
                table: "FreightPaymentRequests");

            migrationBuilder.DropColumn(
                name: "LocationId",
                schema: "Trading",
                table: "FreightPaymentRequests");

            migrationBuilder.DropColumn(
                name: "SyncedAt",
                schema: "Trading",
                table: "FreightPaymentRequests");

            migrationBuilder.DropColumn(
                name: "LegacyPardarId",
                schema: "Trading",
                table: "FreightPaymentRequestItems");
        }
    }
}
