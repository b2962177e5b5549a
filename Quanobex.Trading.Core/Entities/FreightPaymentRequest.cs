using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Generic;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// Driver's freight payment claim, made up of item rows.
    /// </summary>
    public class FreightPaymentRequest : BaseDocumentEntity
    {
        public string DocumentCode { get; set; } = string.Empty;

        // راننده درخواست‌دهنده
        public int DriverId { get; set; }
        public Driver Driver { get; set; } = null!;

        // حساب بانکی انتخابی جهت واریز وجه
        public int? PersonBankAccountId { get; set; }
        public PersonBankAccount? PersonBankAccount { get; set; }

        // توکن اختصاصی درگاه عمومی راننده در مخزن پورتال دریافت فایل پیوستی
        public string PublicToken { get; set; } = Guid.NewGuid().ToString("N");

        // مهلت درخواست در سیستم پورتال آنلاین
        public DateTime? ExpireAt { get; set; }
        public FreightPaymentRequestStatus Status { get; set; } = FreightPaymentRequestStatus.New;

        // فایل‌های پیوستی اسکن رسید یا پیگیری از طرف راننده
        public string DocumentUrls { get; set; } = "[]";

        // لیست ریز اقلام و سطور فاکتور
        public ICollection<FreightPaymentRequestItem> Items { get; set; } = new List<FreightPaymentRequestItem>();
        public int? LegacyPardarId { get; set; }
    }
}
