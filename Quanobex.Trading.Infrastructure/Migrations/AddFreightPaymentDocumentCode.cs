/*
 * Adds a required DocumentCode text column (up to 50 characters) to Trading.FreightPaymentRequests
 * and a unique index on it; Down undoes both in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Migrations;

/// <inheritdoc />
[DbContext(typeof(TradingDbContext))]
[Migration("20260819231102_AddFreightPaymentDocumentCode")]
public partial class AddFreightPaymentDocumentCode : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, existing rows are given the default value when the
        // column is added.
        migrationBuilder.AddColumn<string>(
            name: "DocumentCode",
            schema: "Trading",
            table: "FreightPaymentRequests",
            type: "nvarchar(50)",
            maxLength: 50,
            nullable: false,
            defaultValue: "");

        // Once this index exists, any insert or update that repeats an existing DocumentCode is
        // rejected.
        migrationBuilder.CreateIndex(
            name: "IX_FreightPaymentRequests_DocumentCode",
            schema: "Trading",
            table: "FreightPaymentRequests",
            column: "DocumentCode",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because SQL Server will not drop a column that an index still
        // references.
        migrationBuilder.DropIndex(
            name: "IX_FreightPaymentRequests_DocumentCode",
            schema: "Trading",
            table: "FreightPaymentRequests");

        migrationBuilder.DropColumn(
            name: "DocumentCode",
            schema: "Trading",
            table: "FreightPaymentRequests");
    }
}
