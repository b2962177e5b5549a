/*
 * Filter and result shapes for system bank accounts. Both add POS terminal fields, and the result
 * extends BankAccountDto.
 */
using Quanobex.Shared.Application.DTOs;
using System.Collections.Generic;

namespace Quanobex.Trading.Application.DTOs.BankAccounts;

public class SystemBankAccountFilterDto : BaseFilterDto
{
    public string? Title { get; set; }
    public List<int>? BankIds { get; set; }
    public string? AccountNumber { get; set; }
    public string? CardNumber { get; set; }
    public string? Iban { get; set; }
    public string? BranchName { get; set; }

    public bool? IsDefaultPos { get; set; }
    public int? LegacyId { get; set; }
    public bool? HasPosOnly { get; set; }
    /// <summary>
    /// A plain bool, unlike the nullable flags above, so it stays false unless the caller sets it.
    /// </summary>
    public bool IncludeTodayPos { get; set; }
}


public class SystemBankAccountDto : BankAccountDto
{
    public int? LegacyId { get; set; }
    public bool HasPos { get; set; }
    public bool IsDefaultPos { get; set; }
    public string? PosIp { get; set; }
    public int? PosPort { get; set; }
    public string? PosHubName { get; set; }
}
