/*
 * Shows one inbound item that is still available. It links the InboundItemId to its
 * WarehouseItemId and adds the title, unit, source name, remaining quantity, default sale price
 * and inbound code.
 */
namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class AvailableWarehouseInboundItemDto
{
    public int InboundItemId { get; set; }
    public int WarehouseItemId { get; set; }

    public string ItemTitle { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public decimal RemainQuantity { get; set; }
    public decimal DefaultSalePrice { get; set; }
    public string InboundCode { get; set; } = string.Empty;
}
