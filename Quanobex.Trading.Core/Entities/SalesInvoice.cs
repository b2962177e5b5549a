/*
 * Sales invoice header holding customer, status and amounts, a payment split across cash, card
 * terminal and credit, and its weighed line items and payment transactions.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Core.Entities;

/// <summary>
/// فاکتور فروش
/// </summary>
public class SalesInvoice : BaseDocumentEntity
{
    public string InvoiceCode { get; set; } = string.Empty;

    // توکن عمومی برای مشاهده فاکتور
    public string PublicToken { get; set; } = Guid.NewGuid().ToString("N");

    // مشتری
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    /// <summary>
    /// CustomerId and this name are both nullable, so an invoice can have either, both or neither.
    /// </summary>
    public string? TemporaryCustomerName { get; set; }

    public SalesInvoiceStatus Status { get; set; }
    public string? DefaultScaleId { get; set; }

    // مبالغ
    public decimal TotalAmount { get; set; }
    public decimal Discount { get; set; }
    public decimal WorkerFee { get; set; }
    public decimal FinalAmount { get; set; }

    // تفکیک پرداخت
    public decimal CashAmount { get; set; }
    public decimal PosAmount { get; set; }
    /// <summary>
    /// Nullable; only the card-terminal portion has an account link, while the cash and credit
    /// portions do not.
    /// </summary>
    public int? PosBankAccountId { get; set; }
    public decimal CreditAmount { get; set; }

    public string? Note { get; set; }
    public DateTime? FinalizedAt { get; set; }
    public bool IsSingleSale { get; set; }

    // سازگاری نسل قدیم
    public int? LegacyPardarId { get; set; }

    /// <summary>
    /// Both collections start empty rather than null.
    /// </summary>
    public ICollection<SalesInvoiceItem> Items { get; set; } = new List<SalesInvoiceItem>();
    public ICollection<FinancialTransaction> Payments { get; set; } = new List<FinancialTransaction>();
}
