using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddFreightPaymentRequestItems : Migration
    {
        /// <summary>
        /// EF Core creates migrations through reflection, so this constructor must stay public and
        /// parameterless.
        /// </summary>
        public AddFreightPaymentRequestItems()
        {
        }
    }
}
