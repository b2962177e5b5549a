/*
 * Paged customer pricing rows with total quantity and total weight.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.Sales;

public class CustomerPricingPagedResultDto : PagedResultDto<CustomerPricingItemDto>
{
    public decimal TotalQuantity { get; set; }
    public decimal TotalWeight { get; set; }
}
