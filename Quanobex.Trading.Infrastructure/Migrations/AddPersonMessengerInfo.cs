/*
 * Rolls back an Entity Framework Core migration by dropping the PersonMessengers table from the
 * Trading schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace Quanobex.Trading.Infrastructure.Migrations;

/// <inheritdoc />
public partial class AddPersonMessengerInfo : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also deletes every row stored in it.
        migrationBuilder.DropTable(
            name: "PersonMessengers",
            schema: "Trading");
    }
}
