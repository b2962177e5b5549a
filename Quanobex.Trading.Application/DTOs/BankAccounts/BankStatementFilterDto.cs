using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// Statement query: the accounts, the date range and the group whose rows are loaded.
/// </summary>
public class BankStatementFilterDto : BaseFilterDto
{
    public List<int>? SystemBankAccountIds { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string? GroupUidToLoad { get; set; }
}
