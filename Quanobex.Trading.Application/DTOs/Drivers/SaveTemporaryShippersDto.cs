/*
 * Request listing the shipper source ids to save as temporary. The list defaults to empty.
 */
namespace Quanobex.Trading.Application.DTOs.Drivers;

public class SaveTemporaryShippersDto
{
    public List<int> ShipperSourceIds { get; set; } = new();
}
