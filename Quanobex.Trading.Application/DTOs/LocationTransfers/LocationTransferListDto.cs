/*
 * One transfer list row: code, both location ids, driver name, status, creation time and an
 * incoming-direction flag.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class LocationTransferListDto
{
    public int Id { get; set; }
    public string TransferCode { get; set; } = string.Empty;
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public LocationTransferStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsIncoming { get; set; }
}
