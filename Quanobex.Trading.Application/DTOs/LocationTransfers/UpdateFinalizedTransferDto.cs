/*
 * Edit request for a finalized transfer, with the same fields as the finalize request and reusing
 * its item type.
 */
namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class UpdateFinalizedTransferDto
{
    public int DriverId { get; set; }
    public int? VehicleId { get; set; }
    public string? VehiclePlate { get; set; }
    public string? Note { get; set; }
    public List<FinalizeTransferItemDto> Items { get; set; } = new();
}
