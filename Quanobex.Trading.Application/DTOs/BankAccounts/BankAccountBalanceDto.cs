/*
 * Flat row for a balance list, carrying bank and legacy references alongside the amount.
 */
namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// One system bank account with its balance.
/// </summary>
public class BankAccountBalanceDto
{
    public int AccountId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int BankId { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string? AccountNumber { get; set; }
    public string? CardNumber { get; set; }
    public string? Iban { get; set; }
    public string BranchName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike AccountId, so a row can carry no legacy id.
    /// </summary>
    public int? LegacyId { get; set; }
    public decimal Balance { get; set; }
}
