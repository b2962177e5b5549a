/*
 * Receipt request: an optional note plus received quantity and weight per transfer item id.
 */
namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class ReceiveTransferDto
{
    public string? Note { get; set; }
    public List<ReceiveTransferItemDto> Items { get; set; } = new();
}

public class ReceiveTransferItemDto
{
    public int Id { get; set; } // LocationTransferItemId
    public decimal? ReceivedQuantity { get; set; }
    public decimal? ReceivedWeight { get; set; }
}
