/*
 * Adds transfer criteria to the shared paging filter: code, status values, direction flags, source
 * and destination location lists, driver and a date range. Statuses are held as plain integers,
 * not as the enum.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class LocationTransferFilterDto : BaseFilterDto
{
    public string? TransferCode { get; set; }
    public List<int>? Statuses { get; set; }
    public bool? IsIncomingOnly { get; set; }
    public bool? IsOutgoingOnly { get; set; }
    public List<int>? SourceLocationIds { get; set; }
    public List<int>? DestinationLocationIds { get; set; }
    public int? DriverId { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
}
