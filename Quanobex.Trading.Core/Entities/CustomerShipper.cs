/*
 * Join row, not a BaseEntity, pairing a customer with a shipper source.
 */
namespace Quanobex.Trading.Core.Entities
{
    public class CustomerShipper
    {
        public int CustomerId { get; set; }
        public Customer Customer { get; set; } = null!;

        public int ShipperSourceId { get; set; }
        public ShipperSource ShipperSource { get; set; } = null!;

        /// <summary>
        /// The settlement group number defaults to 1.
        /// </summary>
        public int GroupId { get; set; } = 1; // گروه تسویه‌حساب
    }
}
