using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

/// <summary>
/// One legacy person's balance as the account-balance report last read it; LegacyId is the
/// person's legacy number, the report's NoPerson.
/// </summary>
public class AccountBalanceReportRow : BaseEntity
{
    public int LegacyId { get; set; }
    public string NameFamily { get; set; } = string.Empty;
    public string MoFo { get; set; } = string.Empty;
    public string Fax { get; set; } = string.Empty;
    public decimal Etebar { get; set; }
    public decimal Bed { get; set; }
    public decimal Bes { get; set; }
    public decimal Monde { get; set; }
    public string LastTransactionDate { get; set; } = string.Empty;
}
