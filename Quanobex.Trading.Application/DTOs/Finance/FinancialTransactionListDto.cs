/*
 * Result shapes for financial transaction listings, plus a legacy cheque import row.
 * FinancialTransactionListDto is one flattened row that carries display names and codes next to
 * the ids they belong to. FinancialTransactionPagedResultDto extends PagedResultDto of those rows
 * with aggregate amounts. LegacyChequeImportDto holds an imported cheque record under its own
 * field names.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Finance;

public class FinancialTransactionListDto
{
    public int Id { get; set; }
    public string? DocumentCode { get; set; }
    public TransactionDirection Direction { get; set; }
    public PaymentMethod Method { get; set; }
    public int? TransactionTypeId { get; set; }
    public string? TransactionTypeTitle { get; set; }
    /// <summary>
    /// Amount and FeeAmount are non-nullable here, unlike the nullable ones in the creation
    /// payload.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal FeeAmount { get; set; }
    public int PersonLegacyId { get; set; }
    public string PersonName { get; set; } = string.Empty;
    public int? SystemBankAccountId { get; set; }
    public string? BankAccountName { get; set; }
    /// <summary>
    /// Status and ChequeStatus are enums here, while the filter takes them as int lists.
    /// </summary>
    public PaymentStatus Status { get; set; }
    public DateTime TransactionDate { get; set; }
    public DateTime? SettlementDate { get; set; }
    public string? ChequeIssuerName { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Description { get; set; }
    public int? SalesInvoiceId { get; set; }
    public string? SalesInvoiceCode { get; set; }
    public bool IsSingleSale { get; set; }
    public int? CargoManifestId { get; set; }
    public string? CargoManifestCode { get; set; }
    public int? FreightPaymentRequestId { get; set; }
    public string? FreightPaymentRequestCode { get; set; }
    public string? TrackingCode { get; set; }
    public string? ChequeNumber { get; set; }
    public string? ChequeBankName { get; set; }
    public string? ChequeBranchName { get; set; }
    public DateTime? ChequeDueDate { get; set; }
    public ChequeStatus? ChequeStatus { get; set; }
    public string? ChequeIssuerNationalCode { get; set; }
    /// <summary>
    /// This is a flag only; list rows carry no document URLs.
    /// </summary>
    public bool HasDocuments { get; set; }
    public int? AdvanceContractId { get; set; }
    public string? AdvanceContractCode { get; set; }
}

public class FinancialTransactionPagedResultDto : PagedResultDto<FinancialTransactionListDto>
{
    /// <summary>
    /// A plain total that sits beside the net effective total and the separate receipt and payment
    /// totals below.
    /// </summary>
    public decimal TotalAmount { get; set; }
    // مجموع خالص موجودی (بستانکار منهای بدهکار) روی کل دیتاست فیلتر شده
    // مقدار مثبت → بستانکار دایره، مقدار منفی → بدهکار دایره
    public decimal TotalEffectiveAmount { get; set; }
    // مجموع فقط دریافتی‌های معتبر (بدون چک برگشتی و تراکنش‌های لغو/برگشت خورده)
    public decimal TotalReceiptAmount { get; set; }
    // مجموع فقط پرداختی‌های معتبر (بدون چک برگشتی و تراکنش‌های لغو/برگشت خورده)
    public decimal TotalPaymentAmount { get; set; }
}

/// <summary>
/// Dates here are strings rather than DateTime, and the amount is a single decimal.
/// </summary>
public class LegacyChequeImportDto
{
    public int Auto { get; set; }
    public int NoPerson { get; set; }
    public string? NamePerson { get; set; }
    public string? Datec { get; set; }
    public decimal Bes { get; set; }
    public string? CheckNo { get; set; }
    public string? TypeBank { get; set; }
    public string? NameBank { get; set; }
    public string? Datecheck { get; set; }
}
