/*
 * Request for a transfer draft: destination location, optional vehicle type, and a list of line
 * items.
 */
namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class CreateTransferDraftDto
{
    public int DestinationLocationId { get; set; }
    public int? VehicleTypeId { get; set; }
    public List<TransferDraftItemDto> Items { get; set; } = new();
}
