/*
 * Entity Framework Core migration that, in the Trading schema, replaces the free-text ItemName
 * column of AdvanceContracts with an int Type column and a nullable WarehouseItemId reference to
 * WarehouseItems. Up adds the index and then the foreign key, and Down undoes the steps in reverse
 * order, so the key is gone before the columns it uses are dropped.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260916071921_AdvanceContractsWarehouseItemLink")]
    public partial class AdvanceContractsWarehouseItemLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Any stored item names are lost here, and Down cannot bring them back.
            migrationBuilder.DropColumn(
                name: "ItemName",
                table: "AdvanceContracts",
                schema: "Trading");

            // The column is non-null, so existing rows get the default 0 when it is added.
            migrationBuilder.AddColumn<int>(
                name: "Type",
                table: "AdvanceContracts",
                type: "int",
                nullable: false,
                defaultValue: 0,
                schema: "Trading");

            // The column is nullable because existing rows have no warehouse item yet, and none is
            // filled in here; they stay null.
            migrationBuilder.AddColumn<int>(
                name: "WarehouseItemId",
                table: "AdvanceContracts",
                type: "int",
                nullable: true,
                schema: "Trading");

            migrationBuilder.CreateIndex(
                name: "IX_AdvanceContracts_WarehouseItemId",
                table: "AdvanceContracts",
                column: "WarehouseItemId",
                schema: "Trading");

            // Restrict blocks deleting a WarehouseItems row while any contract still points at it.
            // Null references are not checked.
            migrationBuilder.AddForeignKey(
                name: "FK_AdvanceContracts_WarehouseItems_WarehouseItemId",
                table: "AdvanceContracts",
                column: "WarehouseItemId",
                schema: "Trading",
                principalSchema: "Trading",
                principalTable: "WarehouseItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped before WarehouseItemId is dropped, since the key depends
            // on that column.
            migrationBuilder.DropForeignKey(
                name: "FK_AdvanceContracts_WarehouseItems_WarehouseItemId",
                table: "AdvanceContracts",
                schema: "Trading");

            migrationBuilder.DropIndex(
                name: "IX_AdvanceContracts_WarehouseItemId",
                table: "AdvanceContracts",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "Type",
                table: "AdvanceContracts",
                schema: "Trading");

            migrationBuilder.DropColumn(
                name: "WarehouseItemId",
                table: "AdvanceContracts",
                schema: "Trading");

            // The column is non-null, so the empty-string default is what restored rows hold in
            // place of the names lost in Up.
            migrationBuilder.AddColumn<string>(
                name: "ItemName",
                table: "AdvanceContracts",
                type: "nvarchar(250)",
                maxLength: 250,
                nullable: false,
                defaultValue: "",
                schema: "Trading");
        }
    }
}
