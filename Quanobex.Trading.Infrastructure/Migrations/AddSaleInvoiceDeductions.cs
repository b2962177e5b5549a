/*
 * An Entity Framework Core migration that lets a row in Trading.SalesInvoiceItems point to a row
 * in Trading.SalesInvoices through a new OriginalInvoiceId column. Up adds the column, indexes it
 * and adds the foreign key. Down removes the same three objects in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20261012223015_AddSaleInvoiceDeductions")]
    public partial class AddSaleInvoiceDeductions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing item rows stay valid with null, and the foreign
            // key does not check null values.
            migrationBuilder.AddColumn<int>(
                name: "OriginalInvoiceId",
                schema: "Trading",
                table: "SalesInvoiceItems",
                type: "int",
                nullable: true);

            // The index is non-unique, so many items may reference the same invoice.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceItems_OriginalInvoiceId",
                schema: "Trading",
                table: "SalesInvoiceItems",
                column: "OriginalInvoiceId");

            // Restrict makes deleting an invoice fail while any item still references it, rather
            // than cascading to the items or setting their column to null.
            migrationBuilder.AddForeignKey(
                name: "FK_SalesInvoiceItems_SalesInvoices_OriginalInvoiceId",
                schema: "Trading",
                table: "SalesInvoiceItems",
                column: "OriginalInvoiceId",
                principalSchema: "Trading",
                principalTable: "SalesInvoices",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and the index depend on the column, so they are dropped before it.
            migrationBuilder.DropForeignKey(
                name: "FK_SalesInvoiceItems_SalesInvoices_OriginalInvoiceId",
                schema: "Trading",
                table: "SalesInvoiceItems");

            migrationBuilder.DropIndex(
                name: "IX_SalesInvoiceItems_OriginalInvoiceId",
                schema: "Trading",
                table: "SalesInvoiceItems");

            // Dropping the column discards every stored link. Running Up again brings the column
            // back with only null values.
            migrationBuilder.DropColumn(
                name: "OriginalInvoiceId",
                schema: "Trading",
                table: "SalesInvoiceItems");
        }
    }
}
