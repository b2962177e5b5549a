using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// One dispatch row drawing from a received CargoItem.
    /// </summary>
    public class CargoDispatchItem : BaseEntity
    {
        public int CargoDispatchId { get; set; }
        public CargoDispatch CargoDispatch { get; set; } = null!;

        public int CargoItemId { get; set; }
        public CargoItem CargoItem { get; set; } = null!;

        // تفکیک کدها طبق استانداردهای پورته قدیم
        public int TempCode { get; set; }

        // حجم و تعداد تخصیص خورده به حواله
        public decimal RequestedQuantity { get; set; }
        public decimal RequestedWeight { get; set; }
        /// <summary>
        /// This flag is stored alongside the requested amounts; nothing here checks the two against
        /// each other.
        /// </summary>
        public bool IsAllInventory { get; set; }

        // مراجع سند قدیمی
        public int? LegacyKharidId { get; set; }
        /// <summary>
        /// Legacy keys stay null until the row has been synced.
        /// </summary>
        public int? LegacyMizanId { get; set; }

        // پروپرتی هماهنگ شده با سیستم قدیمی پورته برای شماره پالت
        public int? PalletNumber { get; set; }

        // تاریخچه تغییرات ردیف
        public string? TrackingLog { get; set; }

        // تاریخچه تغییرات قیمت ردیف
        public string? PriceTrackingLog { get; set; }
        /// <summary>
        /// Price is kept per dispatch row and can differ from CargoItem.UnitPrice.
        /// </summary>
        public decimal Price { get; set; }
    }
}
