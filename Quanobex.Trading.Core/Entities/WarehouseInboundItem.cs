/*
 * One received line of a warehouse inbound document, with purchase and default sale prices,
 * entered and remaining quantity, and a closed flag.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

public class WarehouseInboundItem : BaseEntity
{
    public int WarehouseInboundId { get; set; }
    public WarehouseInbound WarehouseInbound { get; set; } = null!;

    public int WarehouseItemId { get; set; }
    public WarehouseItem WarehouseItem { get; set; } = null!;

    public decimal Quantity { get; set; }        // مقدار ورود
    public decimal RemainQuantity { get; set; }  // مانده در انبار — FIFO

    /// <summary>
    /// Prices are stored per line, so lines for the same item can differ.
    /// </summary>
    public decimal PurchasePrice { get; set; }
    public decimal DefaultSalePrice { get; set; }

    public bool IsClosed { get; set; }           // تسویه شده؟

    // سازگاری نسل قدیم
    public int? LegacyBarnamehId { get; set; }
}
