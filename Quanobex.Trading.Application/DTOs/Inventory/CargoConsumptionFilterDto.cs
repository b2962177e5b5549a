using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Inventory;

/// <summary>
/// Consumption history query for one cargo item; the item id comes from the route.
/// </summary>
public class CargoConsumptionFilterDto : BaseFilterDto
{
    public int CargoItemId { get; set; }
}
