/*
 * Search criteria for financial transactions. Every property is nullable, so each criterion can be
 * left unset. Multi-choice fields such as methods, statuses, cheque statuses and cheque types come
 * as int lists rather than enums.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Finance;

public class FinancialTransactionFilterDto : BaseFilterDto
{
    public string? DocumentCode { get; set; }
    public decimal? AmountFrom { get; set; }
    public decimal? AmountTo { get; set; }
    public List<string>? TransactionCategories { get; set; }
    public List<int>? Methods { get; set; }
    public int? PersonId { get; set; }
    public int? ShipperSourceId { get; set; }
    /// <summary>
    /// A single SystemBankAccountId sits beside the SystemBankAccountIds list, and transaction
    /// types use the same single-plus-list pairing.
    /// </summary>
    public int? SystemBankAccountId { get; set; }
    public List<int>? SystemBankAccountIds { get; set; }
    public int? TransactionTypeId { get; set; }
    public List<int>? TransactionTypeIds { get; set; }
    public List<int>? Statuses { get; set; }
    public List<int>? ChequeStatuses { get; set; }
    public List<int>? ChequeTypes { get; set; }
    /// <summary>
    /// Four separate date ranges follow, each given as a From/To pair.
    /// </summary>
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }
    public DateTime? SettlementDateFrom { get; set; }
    public DateTime? SettlementDateTo { get; set; }
    public DateTime? ChequeDueDateFrom { get; set; }
    public DateTime? ChequeDueDateTo { get; set; }
    public string? ChequeNumber { get; set; }
    public string? ChequeIssuerName { get; set; }
    public string? ChequeBankName { get; set; }
    public string? ChequeBranchName { get; set; }
    public string? Term { get; set; }
}
