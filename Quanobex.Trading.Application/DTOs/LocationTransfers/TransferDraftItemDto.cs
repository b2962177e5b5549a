/*
 * A draft line: a cargo item with optional requested quantity and weight.
 */
namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class TransferDraftItemDto
{
    public int CargoItemId { get; set; }
    public decimal? RequestedQuantity { get; set; }
    public decimal? RequestedWeight { get; set; }
}
