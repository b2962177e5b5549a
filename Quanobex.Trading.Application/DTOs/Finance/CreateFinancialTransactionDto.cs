/*
 * Payload for creating a financial transaction of any method. It holds common fields, then
 * optional POS and cheque field groups, then links to a person, shipper, bank account, invoice,
 * manifest or freight payment request. Nearly every field is nullable, so a single shape can carry
 * POS, cheque or other data and leave the remaining groups null. Direction and Method are
 * non-nullable enums, so an omitted value falls back to the enum value 0.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Finance;

public class CreateFinancialTransactionDto
{
    public int? LocationId { get; set; }
    public string? DocumentCode { get; set; }
    public TransactionDirection Direction { get; set; }
    public PaymentMethod Method { get; set; }
    public int? TransactionTypeId { get; set; }

    /// <summary>
    /// Amount and FeeAmount are nullable, so a missing amount can be told apart from zero.
    /// </summary>
    public decimal? Amount { get; set; }
    public decimal? FeeAmount { get; set; }

    public int? PersonId { get; set; }
    public int? ShipperSourceId { get; set; }
    public int? SystemBankAccountId { get; set; }

    public DateTime? TransactionDate { get; set; }
    public string? Description { get; set; }

    // POS
    public string? TrackingCode { get; set; }
    public string? TerminalId { get; set; }
    public string? PosCardNumber { get; set; }
    public string? PosResponseCode { get; set; }
    public string? PosResponseDescription { get; set; }
    public string? PosSerialId { get; set; }
    /// <summary>
    /// The POS transaction date arrives as text, unlike the DateTime fields in this payload.
    /// </summary>
    public string? PosTransactionDate { get; set; }

    // Cheque
    public string? ChequeNumber { get; set; }
    public string? ChequeBankName { get; set; }
    public string? ChequeBranchName { get; set; }
    public DateTime? ChequeDueDate { get; set; }
    public DateTime? SettlementDate { get; set; }
    public ChequeStatus? ChequeStatus { get; set; }
    public string? ChequeIssuerName { get; set; }
    public string? ChequeIssuerNationalCode { get; set; }

    public PaymentStatus? Status { get; set; }
    public int? DestinationBankAccountId { get; set; }
    public int? SourceTransactionId { get; set; }
    public string? SourceTransactionTitle { get; set; }
    public string? PersonNameUI { get; set; }
    public int? SalesInvoiceId { get; set; }
    public string? SalesInvoiceCode { get; set; }
    public int? CargoManifestId { get; set; }
    public int? FreightPaymentRequestId { get; set; }
    public List<string> DocumentUrls { get; set; } = new();
}
