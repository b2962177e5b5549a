/*
 * Join row, not derived from BaseEntity, pairing one driver with one shipper source.
 */
namespace Quanobex.Trading.Core.Entities
{
    public class DriverShipper
    {
        public int DriverId { get; set; }
        public Driver Driver { get; set; } = null!;

        public int ShipperSourceId { get; set; }
        public ShipperSource ShipperSource { get; set; } = null!;
    }
}
