/*
 * Carries a warehouse item's editable fields. New items start active with Status 1, and
 * DefaultSourceId and VendorTitle are optional.
 */
namespace Quanobex.Trading.Application.DTOs.Warehouse;

public class CreateUpdateWarehouseItemDto
{
    public int LegacyId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public int Status { get; set; } = 1;
    public int? DefaultSourceId { get; set; }
    public string? VendorTitle { get; set; }
}
