/*
 * Extends the inbound creation form with the saved Id, InboundCode, creation time and LocationId.
 */
namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseInboundDetailDto : CreateWarehouseInboundDto // ارث بری از فرم قبل
{
    public int Id { get; set; }
    public string InboundCode { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int LocationId { get; set; }
}
