using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Core.Enums;
using System;

namespace Quanobex.Trading.Core.Entities
{
    /// <summary>
    /// One payment or receipt. The optional links below tie it to an invoice, contract, manifest or
    /// freight request.
    /// </summary>
    public class FinancialTransaction : BaseDocumentEntity
    {
        // کد سند منحصر تراکنش
        public string DocumentCode { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Tehran time when the object is created, not when it is saved.
        /// </summary>
        public DateTime TransactionDate { get; set; } = TrueAppTime.TehranTime;
        public TransactionDirection Direction { get; set; }
        public PaymentMethod Method { get; set; }
        public decimal Amount { get; set; }

        // پیوندهای اشخاص، فروشندگان و حسابداری
        public int? PersonId { get; set; }
        public Person? Person { get; set; }

        public int? ShipperSourceId { get; set; }
        public ShipperSource? ShipperSource { get; set; }

        public int? SystemBankAccountId { get; set; }
        public SystemBankAccount? SystemBankAccount { get; set; }

        public int? SalesInvoiceId { get; set; }
        public SalesInvoice? SalesInvoice { get; set; }

        // پیوند به پلن تعرفه بانکی
        public int? TransactionTypeId { get; set; }
        public TransactionType? TransactionType { get; set; }

        /// <summary>
        /// The fee is stored apart from Amount.
        /// </summary>
        public decimal FeeAmount { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// New transactions start as Pending.
        /// </summary>
        public PaymentStatus Status { get; set; } = PaymentStatus.Pending;

        // شماره ارجاع درگاه پوز و شماره پیگیری بانکی 
        public string? TrackingCode { get; set; }

        // نگاشت جزئیات تراکنش دستگاه پوز و پارامترهای درگاه پرداخت 
        public string? TerminalId { get; set; }
        public string? PosCardNumber { get; set; }
        public string? PosResponseCode { get; set; }
        public string? PosResponseDescription { get; set; }
        public string? PosSerialId { get; set; }
        /// <summary>
        /// The POS date is kept as the raw terminal string, not parsed.
        /// </summary>
        public string? PosTransactionDate { get; set; }

        // فیلدهای اختصاصی چک بانکی 
        public string? ChequeNumber { get; set; }
        public string? ChequeBankName { get; set; }
        public string? ChequeBranchName { get; set; }
        public DateTime? ChequeDueDate { get; set; }

        // تعیین دقیق زمان پاس شدن و واریز شدن اصل مبلغ وجه چک به حساب مبدأ
        // تاریخ و وضعیت پاس شدن 
        public DateTime? SettlementDate { get; set; }

        /// <summary>
        /// Null for methods that are not cheques.
        /// </summary>
        public ChequeStatus? ChequeStatus { get; set; }

        // مشخصات اصل چک به عنوان مدرک حسابداری
        public string? ChequeIssuerName { get; set; }
        public string? ChequeIssuerNationalCode { get; set; }

        // فایل‌های پیوستی سند و شناسه پرداخت قدیمی
        public string? DocumentUrls { get; set; }
        public int? LegacyPardarId { get; set; }

        // نگاشت شماره پرداخت دوم در سیستم قدیمی
        public int? LegacyPardarId2 { get; set; }

        // نگاشت شماره پرداخت سوم در سیستم قدیمی
        public int? LegacyPardarId3 { get; set; }

        // پیوند به حساب مقصد تراکنش (کارت/حساب سیستمی مقصد واریزی)
        public int? DestinationBankAccountId { get; set; }
        public SystemBankAccount? DestinationBankAccount { get; set; }

        // شناسه تراکنش مرجع/مادر
        public int? SourceTransactionId { get; set; }
        /// <summary>
        /// Self-reference used for a child transaction such as a fee line.
        /// </summary>
        public FinancialTransaction? SourceTransaction { get; set; }

        // ارتباط با سند قرارداد پیش خرید
        public int? AdvanceContractId { get; set; }
        public AdvanceContract? AdvanceContract { get; set; }

        // سند محموله ورودی (بارنامه ورودی) جهت ایجاد حواله‌های مالیه بار 
        public int? CargoManifestId { get; set; }
        public CargoManifest? CargoManifest { get; set; }
        /// <summary>
        /// Set when the payment settles a freight request.
        /// </summary>
        public int? FreightPaymentRequestId { get; set; } // فاکتور رسمی کرایه بار
        public FreightPaymentRequest? FreightPaymentRequest { get; set; }
    }
}
