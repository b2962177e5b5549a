/*
 * Product create or update request: legacy id, name, sort order, POS and single-sale defaults,
 * inventory flags, control method and image.
 */
namespace Quanobex.Trading.Application.DTOs.Products;

public class CreateUpdateProductDto
{
    public int LegacyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsPosDefault { get; set; }
    public bool IsSingleSaleDefault { get; set; }
    public bool? AllowNegativeInventory { get; set; }
    /// <summary>
    /// Defaults to true, unlike the other plain bool flags, which default to false.
    /// </summary>
    public bool ShowInOpenInventory { get; set; } = true;
    public int ControlMethod { get; set; }
    public string? ImageUrl { get; set; }
}
