using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// One claimed line per shipper source.
    /// </summary>
    public class FreightPaymentRequestItem : BaseEntity
    {
        public int FreightPaymentRequestId { get; set; }
        public FreightPaymentRequest FreightPaymentRequest { get; set; } = null!;

        // رسید بار یا بارنامه مرجع
        public int ShipperSourceId { get; set; }
        public ShipperSource ShipperSource { get; set; } = null!;

        // مبلغ درخواستی توسط راننده
        public decimal RequestedAmount { get; set; }

        // مبلغ تایید شده نهایی توسط ممیزی انبار بار
        public decimal ApprovedAmount { get; set; }
        /// <summary>
        /// ApprovedAmount is kept apart from RequestedAmount and may be lower.
        /// </summary>
        public int? LegacyPardarId { get; set; }
    }
}
