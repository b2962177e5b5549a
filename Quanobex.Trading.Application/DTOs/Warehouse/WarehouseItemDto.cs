/*
 * Shows one warehouse item with its LegacyId, unit, active flag, optional default source Id and
 * name, Status and optional VendorTitle.
 */
namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class WarehouseItemDto
{
    public int Id { get; set; }
    public int LegacyId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public bool IsActive { get; set; }

    // پیش فرض و موجودی
    public int? DefaultSourceId { get; set; }
    public string? DefaultSourceName { get; set; }

    // فیلدهای مدیریتی
    public int Status { get; set; }
    public string? VendorTitle { get; set; }
}
