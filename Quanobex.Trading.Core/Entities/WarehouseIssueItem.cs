/*
 * One issued line of a warehouse issue document: item, amount, sale price, line total, and an
 * optional link to the inbound line it draws from.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

public class WarehouseIssueItem : BaseEntity
{
    public int WarehouseIssueId { get; set; }
    public WarehouseIssue WarehouseIssue { get; set; } = null!;

    public int WarehouseItemId { get; set; }
    public WarehouseItem WarehouseItem { get; set; } = null!;

    // ارتباط FIFO (اختیاری - برای محاسبه DiffPriceInPPI)
    public int? WarehouseInboundItemId { get; set; }
    /// <summary>
    /// Null when the line is not tied to a specific inbound line.
    /// </summary>
    public WarehouseInboundItem? WarehouseInboundItem { get; set; }

    public decimal Amount { get; set; }   // مقدار خروج
    public decimal Price { get; set; }    // قیمت فروش
    public decimal LineTotal { get; set; }

    public int? LegacyMizanId { get; set; } // Mizan.Id
}
