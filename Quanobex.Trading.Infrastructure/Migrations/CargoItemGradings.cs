/*
 * Entity Framework Core migration for TradingDbContext that creates the CargoItemGradings table in
 * Up through raw SQL and removes it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(TradingDbContext))]
    [Migration("20260608095607_CargoItemGradings")]
    public partial class CargoItemGradings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The whole batch runs only when no user table of that name exists, so applying it to
            // a database that already has the table changes nothing, indexes included. Deleting a
            // cargo removes its gradings by cascade, while deleting a cargo item or organization
            // only nulls the link, which is why those two columns allow NULL.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'[dbo].[CargoItemGradings]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[CargoItemGradings] (
        [Id] uniqueidentifier NOT NULL,
        [CargoId] uniqueidentifier NOT NULL,
        [CargoItemId] uniqueidentifier NULL,
        [AssociationId] uniqueidentifier NULL,
        [Grade] nvarchar(2) NOT NULL,
        [Quantity] int NOT NULL,
        [CreatedAt] datetime2 NOT NULL,
        CONSTRAINT [PK_CargoItemGradings] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_CargoItemGradings_CargoItems_CargoItemId] FOREIGN KEY ([CargoItemId]) REFERENCES [dbo].[CargoItems] ([Id]) ON DELETE SET NULL,
        CONSTRAINT [FK_CargoItemGradings_Cargos_CargoId] FOREIGN KEY ([CargoId]) REFERENCES [dbo].[Cargos] ([Id]) ON DELETE CASCADE,
        CONSTRAINT [FK_CargoItemGradings_Organizations_AssociationId] FOREIGN KEY ([AssociationId]) REFERENCES [dbo].[Organizations] ([Id]) ON DELETE SET NULL
    );
    CREATE INDEX [IX_CargoItemGradings_AssociationId] ON [dbo].[CargoItemGradings] ([AssociationId]);
    CREATE INDEX [IX_CargoItemGradings_CargoId] ON [dbo].[CargoItemGradings] ([CargoId]);
    CREATE INDEX [IX_CargoItemGradings_CargoItemId] ON [dbo].[CargoItemGradings] ([CargoItemId]);
END");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table whether or not Up created it, and its indexes and foreign keys go
            // with it.
            migrationBuilder.DropTable(
                name: "CargoItemGradings");
        }
    }
}
