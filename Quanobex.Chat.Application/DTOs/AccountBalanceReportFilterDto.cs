/*
 * Adds account criteria to the shared report filter: an id, a type, group names, a balance range
 * and a transaction-date range, all nullable.
 */
namespace Quanobex.Chat.Application.DTOs;

public class AccountBalanceReportFilterDto : BaseReportFilterDto
{
    public int? LegacyId { get; set; }
    public string? AccountType { get; set; }
    
    // قدیمی - برای backward compatibility
    public string? Title { get; set; }
    public string? GroupName { get; set; }

    // فیلدهای جدید از Front جدید
    public List<string>? GroupNames { get; set; }
    /// <summary>
    /// BalanceFrom and BalanceTo are separate nullable bounds, so either one can be set alone.
    /// </summary>
    public decimal? BalanceFrom { get; set; }
    public decimal? BalanceTo { get; set; }
    /// <summary>
    /// These date bounds are strings, matching the string date in the report row.
    /// </summary>
    public string? LastTransactionDateFrom { get; set; }
    public string? LastTransactionDateTo { get; set; }
}
