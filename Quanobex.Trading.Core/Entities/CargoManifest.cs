using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Incoming shipment document that holds one or more receptions, each with its own stock lines.
    /// </summary>
    public class CargoManifest : BaseDocumentEntity
    {
        // حالت قبض فعال بودن قفل محصول در سطح فاکتور 
        public ReceptionMode Mode { get; set; }
        /// <summary>
        /// Stays null unless the mode locks a product for the whole document.
        /// </summary>
        public int? MasterProductId { get; set; }
        public Product? MasterProduct { get; set; }

        // کد سند و وضعیت دریافت
        public string ManifestCode { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Finalized, not Draft.
        /// </summary>
        public CargoReceptionStatus Status { get; set; } = CargoReceptionStatus.Finalized;

        // راننده و خودرو
        public int? DriverId { get; set; }
        public Driver? Driver { get; set; }
        public string? TemporaryDriverName { get; set; }
        public int? VehicleId { get; set; }
        public Vehicle? Vehicle { get; set; }
        public string? TemporaryVehiclePlate { get; set; }
        public string? DriverIban { get; set; } // شماره شبا راننده

        // تاریخ و زمان بار
        public DateTime? CargoDate { get; set; }

        // مبلغ کرایه بار و توضیحات
        public decimal FreightAmount { get; set; }
        public string? FreightDescription { get; set; }
        public List<string> WaybillUrls { get; set; } = new();

        // تعیین حساب مبدأ بانکی واریزی کرایه بار از سمت مدیریت شرکت
        public int? FreightBankAccountId { get; set; }

        public List<string> FreightUrls { get; set; } = new();

        // مبلغ پاس کرایه راننده
        public decimal DriverPayAmount { get; set; }
        /// <summary>
        /// The cash and transfer parts are stored apart from DriverPayAmount; nothing here makes
        /// them add up.
        /// </summary>
        public decimal DriverPayCashAmount { get; set; }
        public decimal DriverPayTransferAmount { get; set; }
        public int? DriverPayTransferBankAccountId { get; set; }

        // هزینه‌های جنبی
        public decimal LaborCost { get; set; }
        public decimal UnloadingCost { get; set; }
        public decimal TippingCost { get; set; }

        // یادداشت توضیحات سند
        public string? Description { get; set; }

        // تاریخ ثبت نهایی
        public DateTime? FinalizedAt { get; set; }

        // تاریخ انقضا مجوز برداشت موقت (pcc در سیستم قدیمی)
        public DateTime? ExpireAt { get; set; }

        // وضعیت بسته بودن کل سند
        public bool IsClosed { get; set; } = false;
        /// <summary>
        /// Closed is derived by ReEvaluateStatus; the legacy-settled flag is set on its own.
        /// </summary>
        public bool IsSettledInLegacy { get; set; } = false;

        // پیوند به جابجایی بین شعب
        public int? LocationTransferId { get; set; }
        public LocationTransfer? LocationTransfer { get; set; }

        // پرداخت‌های مرتبط با سند
        public ICollection<FinancialTransaction> Payments { get; set; } = new List<FinancialTransaction>();

        // دریافت‌های تفکیک‌شده سند
        public ICollection<CargoReception> Receptions { get; set; } = new List<CargoReception>();

        // فایل‌های پیوستی درجه‌بندی
        public List<string> GradingDocumentUrls { get; set; } = new();

        // متد پویا جهت محاسبه وضعیت کلی سند پس از تغییرات در سطر کالاها
        public void ReEvaluateStatus()
        {
            // Receptions must have been loaded; otherwise the document reads as empty and open.
            if (Receptions != null && Receptions.Any())
            {
                // The lines of every reception are pooled, and each one's Items must be non-null.
                var allItems = Receptions.SelectMany(r => r.Items).ToList();
                if (!allItems.Any())
                {
                    IsClosed = false; // اگر سندی وجود داشت اما هیچ ردیف کالایی نداشت باز است
                    return;
                }

                // اگر تمام ردیف‌های کالایی بسته باشند، کل سند بسته است
                IsClosed = allItems.All(i => i.IsClosed);
            }
            else
            {
                IsClosed = false; // در حالت پیش‌نویس انبار خالی، پیش‌فرض باز است
            }
        }

        // شمارش چاپ سند
        public int PrintCount { get; set; } = 0;
    }
}
