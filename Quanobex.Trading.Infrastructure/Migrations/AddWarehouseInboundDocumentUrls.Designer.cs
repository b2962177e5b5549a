using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Quanobex.Trading.Infrastructure.Data;



namespace Quanobex.Trading.Infrastructure.Migrations
{
    /// <inheritdoc />

    public partial class AddWarehouseInboundDocumentUrls : Migration
    {}
}
