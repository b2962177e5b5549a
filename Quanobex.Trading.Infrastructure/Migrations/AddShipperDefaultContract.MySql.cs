/*
 * Schema migration that gives each shipper an optional reference to a default contract. Up adds a
 * nullable GUID column, indexes it and links it to contracts.Id, and Down undoes these steps in
 * reverse order.
 */
#pragma warning disable CA1861 // Avoid constant arrays as arguments

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddShipperDefaultContract : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing shipper rows stay valid with no default. The GUID is stored as
            // 36-character text with an ASCII collation.
            migrationBuilder.AddColumn<Guid>(
                name: "DefaultContractId",
                table: "shippers",
                type: "char(36)",
                nullable: true,
                collation: "ascii_general_ci");

            migrationBuilder.CreateIndex(
                name: "IX_shippers_DefaultContractId",
                table: "shippers",
                column: "DefaultContractId");

            // Restrict makes deleting a contract fail while any shipper still names it as its
            // default.
            migrationBuilder.AddForeignKey(
                name: "FK_shippers_contracts_DefaultContractId",
                table: "shippers",
                column: "DefaultContractId",
                principalTable: "contracts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because MySQL refuses to drop an index that a foreign key
            // still needs.
            migrationBuilder.DropForeignKey(
                name: "FK_shippers_contracts_DefaultContractId",
                table: "shippers");

            migrationBuilder.DropIndex(
                name: "IX_shippers_DefaultContractId",
                table: "shippers");

            // Any stored default-contract links are lost here.
            migrationBuilder.DropColumn(
                name: "DefaultContractId",
                table: "shippers");
        }
    }
}
