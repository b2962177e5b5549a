/*
 * Paged cargo results, extended with total quantity and total weight.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Sales;

public class AvailableCargoPagedResultDto : PagedResultDto<AvailableCargoItemDto>
{
    public decimal TotalQuantity { get; set; }
    public decimal TotalWeight { get; set; }
}
