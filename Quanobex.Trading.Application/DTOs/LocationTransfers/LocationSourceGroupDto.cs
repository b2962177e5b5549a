/*
 * Row linking a location to a shipper source within a group, with the source's name and legacy id.
 */
namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class LocationSourceGroupDto
{
    public int Id { get; set; }
    public int LocationId { get; set; }
    public int ShipperSourceId { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public int LegacyId { get; set; }
    public int GroupId { get; set; }
}
