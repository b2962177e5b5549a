/*
 * Wraps a list of customer price updates sent as one bulk request.
 */
namespace Quanobex.Trading.Application.DTOs.Sales;

public class BulkUpdateCustomerPriceDto
{
    public List<UpdateCustomerPriceDto> Items { get; set; } = new();
}
