using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Outgoing dispatch of goods to a customer.
    /// </summary>
    public class CargoDispatch : BaseDocumentEntity
    {
        // کد حواله های سیستم جدید 
        public string DispatchCode { get; set; } = string.Empty;
        // توکن قابل دستری عمومی برای مشتری جهت خروج بار 
        public string PublicToken { get; set; } = Guid.NewGuid().ToString("N");
        // اطلاعات مشتری، راننده، خودرو و نوع خودرو
        public int CustomerId { get; set; }
        public Customer Customer { get; set; } = null!;

        /// <summary>
        /// Driver, vehicle and vehicle type are all optional, so a dispatch can be saved before
        /// transport is assigned.
        /// </summary>
        public int? DriverId { get; set; }
        public Driver? Driver { get; set; }

        public int? VehicleId { get; set; }
        public Vehicle? Vehicle { get; set; }

        public int? VehicleTypeId { get; set; }
        public VehicleType? VehicleType { get; set; }

        // مبلغ کرایه حواله خروج
        public decimal FreightAmount { get; set; }
        public string? FreightDescription { get; set; }

        // وضعیت حواله
        public CargoDispatchStatus Status { get; set; } = CargoDispatchStatus.Draft;

        // عمر و تاریخ انقضای حواله
        public DateTime? ExpireAt { get; set; }

        // تاریخ ثبت نهایی 
        public DateTime? FinalizedAt { get; set; }

        // مراجع سند قدیمی
        public int? LegacyBarId { get; set; }

        // شمارنده گزارش ها
        public int DraftPrintCount { get; set; }
        /// <summary>
        /// Draft and final print counts are separate and are never raised in this class.
        /// </summary>
        public int FinalPrintCount { get; set; }

        /// <summary>
        /// Raw JSON text; nothing here parses or checks it.
        /// </summary>
        public string? PalletDetailsJson { get; set; }

        public virtual ICollection<CargoDispatchItem> Items { get; set; } = new List<CargoDispatchItem>();
        /// <summary>
        /// Starts as an empty list, never null.
        /// </summary>
        public List<string> WaybillUrls { get; set; } = new();
    }
}
