/*
 * Customer pricing rows returned together with a print session code.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

public class CustomerPricingPrintResultDto
{
    public string PrintSessionCode { get; set; } = string.Empty;
    public List<CustomerPricingItemDto> Items { get; set; } = new();
}
