/*
 * Wraps a page of consumption rows together with quantity, weight, amount and average price
 * figures. The page starts as an empty instance.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Inventory;

public class CargoConsumptionResponseDto
{
    public PagedResultDto<CargoConsumptionDto> PagedData { get; set; } = new();
    public decimal TotalQuantity { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AveragePrice { get; set; }
}
