/*
 * An Entity Framework Core migration on the Trading schema that adds a nullable datetime2 column,
 * PredictionIgnoreUntil, to the Drivers table in Up and removes it in Down.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260731025249_DriverMuteDuration")]
    public partial class DriverMuteDuration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing Drivers rows need no default and hold NULL
            // once it is added.
            migrationBuilder.AddColumn<DateTime>(
                name: "PredictionIgnoreUntil",
                schema: "Trading",
                table: "Drivers",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every value stored in the column, so that data cannot be
            // recovered by reapplying Up.
            migrationBuilder.DropColumn(
                name: "PredictionIgnoreUntil",
                schema: "Trading",
                table: "Drivers");
        }
    }
}
