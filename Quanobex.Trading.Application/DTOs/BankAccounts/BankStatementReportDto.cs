namespace Quanobex.Trading.Application.DTOs.BankAccounts;

/// <summary>
/// A statement: the balance before the range, its groups and the totals.
/// </summary>
public class BankStatementReportDto
{
    public decimal PreviousBalance { get; set; }
    public List<BankStatementGroupDto> Groups { get; set; } = new();
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal FinalBalance { get; set; }
}
