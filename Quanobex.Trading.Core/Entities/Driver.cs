using Quanobex.Shared.Kernel.Domain;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Driver role for a Person.
    /// </summary>
    public class Driver : BaseEntity
    {
        public int PersonId { get; set; }
        public Person Person { get; set; } = null!;
        public string? ReserveMobile { get; set; }

        // نگاشت قطعی به ستون pid سیستم قدیمی
        public string? Note { get; set; }

        // نگاشت قطعی به ستون lco سیستم قدیمی
        public DateTime? PredictionIgnoreUntil { get; set; }

        // قابلیت انتخاب داوطلبانه راننده به عنوان مجری در بارنامه‌های ورودی و خروجی (واد/اند)
        public bool IsIncoming { get; set; } = true; // واد (نگاشت به gkx)
        /// <summary>
        /// Both directions are allowed by default.
        /// </summary>
        public bool IsOutgoing { get; set; } = true; // اند (نگاشت به nhn)

        // نگاشت به پرچم قدیمی cfb (غیر فعال کردن کرایه راننده در حواله‌های ورودی)
        public bool AllowFreightPayment { get; set; } = true;

        // شناسه قدیمی راننده
        public int? LegacyFexId { get; set; }

        public virtual ICollection<CargoManifest> CargoManifests { get; set; } = new List<CargoManifest>();
        public virtual ICollection<Vehicle> DefaultVehicles { get; set; } = new List<Vehicle>();

        // ارتباط چند به چند با فروشندگان
        public virtual ICollection<DriverShipper> DriverShippers { get; set; } = new List<DriverShipper>();
    }
}
