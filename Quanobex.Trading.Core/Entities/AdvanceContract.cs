using Quanobex.Trading.Core.Enums;
using System;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Advance purchase contract, kept as a document with a location and sync flags through
    /// BaseDocumentEntity.
    /// </summary>
    public class AdvanceContract : BaseDocumentEntity
    {
        // کد سند نمایشی جهت استفاده در جستجو
        public string ContractCode { get; set; } = string.Empty;

        public int ShipperId { get; set; }
        public Shipper Shipper { get; set; } = null!;
        public string VendorName { get; set; } = string.Empty;
        public string VendorNationalCode { get; set; } = string.Empty;
        public int GreenhouseCount { get; set; }
        public decimal GreenhouseArea { get; set; }

        public AdvanceContractType Type { get; set; }
        /// <summary>
        /// Nullable, so a contract can exist without a stock line.
        /// </summary>
        public int? WarehouseItemId { get; set; }
        public WarehouseItem? WarehouseItem { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Defaults to 10, stored as a percentage and not a fraction.
        /// </summary>
        public decimal CommissionPercentage { get; set; } = 10.0m;
        /// <summary>
        /// Stored on its own and never derived here from Quantity, UnitPrice or
        /// CommissionPercentage, so whoever sets those must also set this.
        /// </summary>
        public decimal TotalAmount { get; set; }

        // شرح بندهای تضامین و حقوق طرفین قرارداد
        public string GuaranteeDescription { get; set; } = string.Empty;

        // تاریخ شروع و پایان قرارداد
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Nothing here checks that EndDate falls after StartDate.
        /// </summary>
        public DateTime EndDate { get; set; }

        // وضعیت قرارداد
        public AdvanceContractStatus Status { get; set; } = AdvanceContractStatus.Draft;

        // نگهداری مسیر فایل‌های پیوستی اسکن شده قرارداد جهت بایگانی سند کاغذی
        public string? DocumentUrls { get; set; }

        // پیوند به سند حسابداری و تراکنش مالی سند دفاتر مالی 
        public int? FinancialTransactionId { get; set; }
        /// <summary>
        /// Both the payment link and the issue link are optional, so a draft contract holds
        /// neither.
        /// </summary>
        public FinancialTransaction? FinancialTransaction { get; set; }

        public int? WarehouseIssueId { get; set; }
        public WarehouseIssue? WarehouseIssue { get; set; }
    }
}
