namespace Quanobex.Trading.Application.DTOs.Finance;

/// <summary>
/// One row of a daily report breakdown; rows with the same Id and Title are summed.
/// </summary>
public class DailyFinancialReportDetailDto
{
    public int? Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
