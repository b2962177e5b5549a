/*
 * Detail view of one transfer between a source and a destination location, with driver, vehicle,
 * status, timestamps, print counters and item lines. Each line follows quantity and weight through
 * initial, sent, received and available figures. The received pair is nullable while the other
 * pairs are not.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class LocationTransferDetailDto
{
    public int Id { get; set; }
    public string TransferCode { get; set; } = string.Empty;
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }

    /// <summary>
    /// Nullable, while DriverName and VehiclePlate default to empty strings, so a missing driver
    /// reads as empty text rather than null.
    /// </summary>
    public int? DriverId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public string VehiclePlate { get; set; } = string.Empty;
    public int? VehicleTypeId { get; set; }
    public string? Note { get; set; }
    public LocationTransferStatus Status { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? FinalizedAt { get; set; }
    /// <summary>
    /// Draft and final prints are counted separately; both start at zero.
    /// </summary>
    public int DraftPrintCount { get; set; }
    public int FinalPrintCount { get; set; }
    
    public List<LocationTransferDetailItemDto> Items { get; set; } = new();
}

public class LocationTransferDetailItemDto
{
    public int Id { get; set; }
    public int CargoItemId { get; set; }
    public int LocationId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ShipperName { get; set; } = string.Empty;
    public decimal InitialQuantity { get; set; }
    public decimal InitialWeight { get; set; }
    public decimal SentQuantity { get; set; }
    public decimal SentWeight { get; set; }
    /// <summary>
    /// Unlike the initial, sent and available pairs, these are nullable, so a line can carry no
    /// received figures.
    /// </summary>
    public decimal? ReceivedQuantity { get; set; }
    public decimal? ReceivedWeight { get; set; }
    public decimal AvailQuantity { get; set; }
    public decimal AvailWeight { get; set; }
    public int SourceId { get; set; }
    /// <summary>
    /// A nullable bool, so it can be true, false or unset; the product DTOs carry the same
    /// three-state flag.
    /// </summary>
    public bool? AllowNegativeInventory { get; set; }
}
