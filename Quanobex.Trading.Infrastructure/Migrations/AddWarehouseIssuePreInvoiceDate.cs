/*
 * Declares an Entity Framework Core migration tied to TradingDbContext, identified by the
 * timestamped name in its Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20261002185917_AddWarehouseIssuePreInvoiceDate")]
    public partial class AddWarehouseIssuePreInvoiceDate : Migration
    {
        /// <summary>
        /// Empty parameterless constructor that the migration tooling can use to create the class.
        /// </summary>
        public AddWarehouseIssuePreInvoiceDate()
        {
        }
    }
}
