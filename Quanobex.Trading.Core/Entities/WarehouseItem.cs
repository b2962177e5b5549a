using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// کالای انبار — نسل قدیم FexMojudyKala
/// </summary>
public class WarehouseItem : BaseEntity
{
    /// <summary>
    /// Title and unit name are kept as text on the item itself.
    /// </summary>
    public string Title { get; set; } = string.Empty;   // متصل به ProductId
    public string UnitName { get; set; } = string.Empty; // متصل به ProductId
    public int LegacyId { get; set; }                    // 100, 101 - همان ProductId اصلی سیستم در نسل قدیم

    /// <summary>
    /// New items start in the warehouse.
    /// </summary>
    public WarehouseItemStatus Status { get; set; } = WarehouseItemStatus.InWarehouse;
    public string? VendorTitle { get; set; }                 // نام پیمانکار

    // مبدا پیشفرض خروج — جایگزین: نسل قدیم نام Anbargardan در پیش فاکتور
    public int? DefaultSourceId { get; set; }
    public ShipperSource? DefaultSource { get; set; }

    public bool IsActive { get; set; } = true;
}
