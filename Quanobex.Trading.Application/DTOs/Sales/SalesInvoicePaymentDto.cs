using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Sales;

/// <summary>
/// One payment; Type picks which group of fields below applies.
/// </summary>
public class SalesInvoicePaymentDto
{
    /// <summary>
    /// The unique identifier of the payment.
    /// If null or <= 0, new record.
    /// </summary>
    public int? Id { get; set; }

    /// <summary>
    /// The amount of the payment.
    /// </summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// The type of the payment.
    /// </summary>
    public PaymentMethod Type { get; set; }

    /// <summary>
    /// The ID of the transaction type.
    /// </summary>
    public int? TransactionTypeId { get; set; }

    /// <summary>
    /// The fee amount of the payment.
    /// </summary>
    public decimal FeeAmount { get; set; }

    /// <summary>
    /// The bank account ID.
    /// </summary>
    public int? BankAccountId { get; set; }
    
    /// <summary>
    /// The name of the bank.
    /// </summary>
    public string? BankName { get; set; }

    /// <summary>
    /// The status of the payment.
    /// </summary>
    public PaymentStatus Status { get; set; }

    /// <summary>
    /// The tracking code of the payment, if any.
    /// </summary>
    public string? TrackingCode { get; set; }

    // --- POS Specific ---
    public string? TerminalId { get; set; }
    /// <summary>
    /// The terminal fields are stored as the terminal returns them, so they are strings.
    /// </summary>
    public string? PosCardNumber { get; set; }
    public string? PosResponseCode { get; set; }
    public string? PosResponseDescription { get; set; }
    public string? PosSerialId { get; set; }
    /// <summary>
    /// Text from the terminal, kept apart from the typed TransactionDate below.
    /// </summary>
    public string? PosTransactionDate { get; set; }

    /// <summary>
    /// The date and time of the transaction.
    /// </summary>
    public DateTime? TransactionDate { get; set; }

    // --- Cheque Specific ---
    public string? ChequeNumber { get; set; }
    /// <summary>
    /// Only used when Type is a cheque; otherwise these stay null.
    /// </summary>
    public string? ChequeBankName { get; set; }
    public string? ChequeBranchName { get; set; }
    public DateTime? ChequeDueDate { get; set; }
    public DateTime? SettlementDate { get; set; }
    /// <summary>
    /// Nullable because payments that are not cheques have no cheque state.
    /// </summary>
    public ChequeStatus? ChequeStatus { get; set; }
    public string? ChequeIssuerName { get; set; }
}
