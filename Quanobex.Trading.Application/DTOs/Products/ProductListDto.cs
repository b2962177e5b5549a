/*
 * Product listing row that mirrors the create or update request fields and adds an Id.
 */
namespace Quanobex.Trading.Application.DTOs.Products;

public class ProductListDto
{
    public int Id { get; set; }
    public int LegacyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsPosDefault { get; set; }
    public bool IsSingleSaleDefault { get; set; }
    /// <summary>
    /// Nullable, matching the three-state flag in the create or update request.
    /// </summary>
    public bool? AllowNegativeInventory { get; set; }
    public bool ShowInOpenInventory { get; set; }
    public int ControlMethod { get; set; }
    public string? ImageUrl { get; set; }
}
