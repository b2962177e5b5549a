/*
 * Adds thirteen indexes to four tables in the Trading schema when the migration is applied, and
 * drops the same thirteen by name when it is reverted. Twelve indexes cover one column each and
 * one covers a pair of columns. Up and Down have to stay mirrored: an index created in Up but
 * missing from Down stays behind after a rollback, and a name in Down with no match in Up makes
 * the drop fail. The attributes bind the migration to TradingDbContext and give EF Core the
 * identifier it records to decide whether Up has already run.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Migrations
{
    [DbContext(typeof(TradingDbContext))]
    [Migration("20261006002538_AddCriticalIndexes")]
    public partial class AddCriticalIndexes : Migration
    {
        /// <summary>
        /// Each call creates one index, and none sets a unique flag, so duplicate values stay
        /// allowed in every indexed column. The IsDeleted index carries a filter, so it holds only
        /// rows where IsDeleted is 0. A query can use that index only when its own predicate
        /// matches the filter.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ğŸ“ Ø§ÛŒÙ†Ø¯Ú©Ø³â€ŒÙ‡Ø§ÛŒ ÙØ§Ú©ØªÙˆØ±Ù‡Ø§ÛŒ ÙØ±ÙˆØ´ Ùˆ Ø®Ø±ÛŒØ¯
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_CreatedAt",
                schema: "Trading",
                table: "SalesInvoices",
                column: "CreatedAt");

            // CreatedAt, IsSyncedToLegacy and Status get separate indexes rather than one
            // composite key. Each index serves a filter or sort on its own column, but a query
            // that combines two of these columns gets no shared key order.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_IsSyncedToLegacy",
                schema: "Trading",
                table: "SalesInvoices",
                column: "IsSyncedToLegacy");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_Status",
                schema: "Trading",
                table: "SalesInvoices",
                column: "Status");

            // ğŸ“ Ø§ÛŒÙ†Ø¯Ú©Ø³â€ŒÙ‡Ø§ÛŒ ØªØ±Ø§Ú©Ù†Ø´â€ŒÙ‡Ø§ÛŒ Ù…Ø§Ù„ÛŒ
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_IsDeleted",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "IsDeleted",
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_Status",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "Status");

            // TrackingCode is indexed without uniqueness, so several transactions may share one
            // code and a lookup by code can return more than one row.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_TrackingCode",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "TrackingCode");

            // An index on the date column lets range filters and ordering by TransactionDate read
            // a contiguous slice of the index instead of scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_TransactionDate",
                schema: "Trading",
                table: "FinancialTransactions",
                column: "TransactionDate");

            // ğŸ“ Ø§ÛŒÙ†Ø¯Ú©Ø³â€ŒÙ‡Ø§ÛŒ Ø¨Ø§Ø±Ù†Ø§Ù…Ù‡â€ŒÙ‡Ø§
            migrationBuilder.CreateIndex(
                name: "IX_CargoManifests_CargoDate",
                schema: "Trading",
                table: "CargoManifests",
                column: "CargoDate");

            migrationBuilder.CreateIndex(
                name: "IX_CargoManifests_IsSyncedToLegacy",
                schema: "Trading",
                table: "CargoManifests",
                column: "IsSyncedToLegacy");

            migrationBuilder.CreateIndex(
                name: "IX_CargoManifests_Status",
                schema: "Trading",
                table: "CargoManifests",
                column: "Status");

            // ğŸ“ Ø§ÛŒÙ†Ø¯Ú©Ø³â€ŒÙ‡Ø§ÛŒ Ø¢ÛŒØªÙ…â€ŒÙ‡Ø§ÛŒ Ø¨Ø§Ø±Ù†Ø§Ù…Ù‡ (Ù¾Ø±Ú©Ø§Ø±Ø¨Ø±Ø¯ØªØ±ÛŒÙ† Ø¬Ø¯ÙˆÙ„)
            migrationBuilder.CreateIndex(
                name: "IX_CargoItems_IsClosed",
                schema: "Trading",
                table: "CargoItems",
                column: "IsClosed");

            migrationBuilder.CreateIndex(
                name: "IX_CargoItems_IsSettledInLegacy",
                schema: "Trading",
                table: "CargoItems",
                column: "IsSettledInLegacy");

            // Column order matters here. LocationId leads, so filters on LocationId alone, or on
            // LocationId and ProductId together, can seek. A filter on ProductId alone cannot use
            // the key order.
            migrationBuilder.CreateIndex(
                name: "IX_CargoItems_LocationId_ProductId",
                schema: "Trading",
                table: "CargoItems",
                columns: new[] { "LocationId", "ProductId" });
        }

        /// <summary>
        /// Reverts Up by dropping each index by the exact name Up gave it. The indexes do not
        /// depend on one another, so the drop order is free.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SalesInvoices
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_CreatedAt",
                schema: "Trading",
                table: "SalesInvoices");

            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_IsSyncedToLegacy",
                schema: "Trading",
                table: "SalesInvoices");

            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_Status",
                schema: "Trading",
                table: "SalesInvoices");

            // FinancialTransactions
            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_IsDeleted",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_Status",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_TrackingCode",
                schema: "Trading",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_TransactionDate",
                schema: "Trading",
                table: "FinancialTransactions");

            // CargoManifests
            migrationBuilder.DropIndex(
                name: "IX_CargoManifests_CargoDate",
                schema: "Trading",
                table: "CargoManifests");

            // Each drop names its schema and table as well as the index, matching where Up created
            // it.
            migrationBuilder.DropIndex(
                name: "IX_CargoManifests_IsSyncedToLegacy",
                schema: "Trading",
                table: "CargoManifests");

            migrationBuilder.DropIndex(
                name: "IX_CargoManifests_Status",
                schema: "Trading",
                table: "CargoManifests");

            // CargoItems
            migrationBuilder.DropIndex(
                name: "IX_CargoItems_IsClosed",
                schema: "Trading",
                table: "CargoItems");

            migrationBuilder.DropIndex(
                name: "IX_CargoItems_IsSettledInLegacy",
                schema: "Trading",
                table: "CargoItems");

            // The composite index is dropped by name alone, without its two columns. If it is
            // renamed in Up, the same name must change here.
            migrationBuilder.DropIndex(
                name: "IX_CargoItems_LocationId_ProductId",
                schema: "Trading",
                table: "CargoItems");
        }
    }
}
