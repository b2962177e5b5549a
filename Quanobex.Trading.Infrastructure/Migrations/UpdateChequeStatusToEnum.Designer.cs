#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    public partial class UpdateChequeStatusToEnum : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
