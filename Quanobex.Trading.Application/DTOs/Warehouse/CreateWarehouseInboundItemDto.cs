namespace Quanobex.Trading.Application.DTOs.Warehouse;

/// <summary>
/// One receipt line; prices are captured as they stand at the moment of entry.
/// </summary>
public class CreateWarehouseInboundItemDto
{
    public int Id { get; set; } // 0 = new, >0 = update (اگرچه در رسید بسته استفاده نخواهد شد)
    public int WarehouseItemId { get; set; } // کالای انبار

    /// <summary>
    /// Quantity and price are plain decimals with no range check here, so zero or negative values
    /// pass through.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal DefaultSalePrice { get; set; } // قیمت فروش پیشنهادی لحظه ورود
}
