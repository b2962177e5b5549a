/*
 * Time-limited link of a driver to a shipper source. Unlike DriverShipper, it is a BaseEntity and
 * carries an expiry time.
 */
using Quanobex.Shared.Kernel.Domain;
using System;

namespace Quanobex.Trading.Core.Entities
{
    public class DriverTemporaryShipper : BaseEntity
    {
        public int DriverId { get; set; }
        public Driver Driver { get; set; } = null!;

        public int ShipperSourceId { get; set; }
        public ShipperSource ShipperSource { get; set; } = null!;

        // زمان اتمام اعتبار مجوز موقت
        public DateTime ExpireAt { get; set; }
    }
}
