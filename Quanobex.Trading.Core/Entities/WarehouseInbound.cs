using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// سند ورود کالا به انبار (ReeshArzeshMojudyKala نسل قدیم)
/// </summary>
public class WarehouseInbound : BaseDocumentEntity
{
    // FK انبار گردان نسل اسکیواف
    public int? SourceId { get; set; }
    /// <summary>
    /// The source is optional on an inbound receipt.
    /// </summary>
    public ShipperSource? Source { get; set; }

    public string InboundCode { get; set; } = string.Empty;  // کد رسید
    /// <summary>
    /// Driver and plate are kept as free text, not as links to the Driver and Vehicle records.
    /// </summary>
    public string? DriverName { get; set; }
    public string? VehiclePlate { get; set; }
    public string? Description { get; set; }

    // مسیر فایل‌های اسکن شده — جایگزین: نسل قدیم InboundImage / OtherImage1-4
    public List<string> DocumentUrls { get; set; } = new();

    public ICollection<WarehouseInboundItem> Items { get; set; } = new List<WarehouseInboundItem>();
}
