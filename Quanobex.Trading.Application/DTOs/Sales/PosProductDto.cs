/*
 * Product entry for a POS screen: ids, name, sort order, default flag, image, negative-inventory
 * setting and control method.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

public class PosProductDto
{
    public int Id { get; set; }
    public int LegacyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsDefault { get; set; }
    public string? ImageUrl { get; set; }
    public bool? AllowNegativeInventory { get; set; }
    public int ControlMethod { get; set; }
}
