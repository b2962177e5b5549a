using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Products;

/// <summary>
/// A null field means no filter on that field.
/// </summary>
public class ProductFilterDto : BaseFilterDto
{
    public int? LegacyId { get; set; }
    public string? Name { get; set; }
    public bool? IsPosDefault { get; set; }
    public bool? IsSingleSaleDefault { get; set; }
    
    /// <summary>
    /// Logical states to filter by. Supported values:
    /// "Default", "Enabled", "Disabled", "Custom"
    /// If empty/null, no filter is applied.
    /// </summary>
    public List<string>? AllowNegativeInventoryStates { get; set; }

    public int? SortOrderFrom { get; set; }
    public int? SortOrderTo { get; set; }
    public bool? ShowInOpenInventory { get; set; }
    public int? ControlMethod { get; set; }
}
