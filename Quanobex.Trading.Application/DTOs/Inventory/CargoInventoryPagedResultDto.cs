/*
 * Paged inventory rows with quantity, weight and line total sums, plus a print result that ties a
 * print session code to the items printed.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Inventory;

public class CargoInventoryPagedResultDto : PagedResultDto<CargoInventoryListDto>
{
    public decimal TotalQuantity { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal TotalLineTotal { get; set; }
}

public class CargoPricingPrintResultDto
{
    public string PrintSessionCode { get; set; } = string.Empty;
    public List<CargoInventoryListDto> Items { get; set; } = new();
}
