using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations;

/// <inheritdoc />
public partial class CargoDispatchEntities : Migration
{
}
