/*
 * Carries a location, shipper source and group id as one assignment.
 */
namespace Quanobex.Trading.Application.DTOs.LocationTransfers;

public class AssignLocationSourceDto
{
    public int LocationId { get; set; }
    public int ShipperSourceId { get; set; }
    public int GroupId { get; set; }
}
