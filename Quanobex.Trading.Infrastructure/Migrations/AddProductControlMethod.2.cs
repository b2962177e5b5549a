using Microsoft.EntityFrameworkCore.Migrations;

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddProductControlMethod : Migration
    {
    }
}
