namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// One statement row inside a group, from the legacy ledger or a local transaction.
/// </summary>
public class BankStatementItemDto
{
    public string Uid { get; set; } = string.Empty;
    public int? LegacyPardarId { get; set; }
    public int? LocalTransactionId { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string TransactionDate { get; set; } = string.Empty;
    public string TransactionType { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal Balance { get; set; }
    public string Description { get; set; } = string.Empty;
    public string PersonName { get; set; } = string.Empty;
    public bool IsReconciled { get; set; }
    public bool IsUnsyncedLocal { get; set; }
}
