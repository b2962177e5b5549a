namespace Quanobex.Trading.Application.DTOs.Finance;

/// <summary>
/// One day's totals per method, with lines for each card reader and bank account.
/// </summary>
public class DailyFinancialReportDto
{
    public decimal TotalPos { get; set; }
    public decimal TotalCashIn { get; set; }
    public decimal TotalCashOut { get; set; }
    public decimal TotalC2C { get; set; }
    public decimal TotalTransfer { get; set; }
    public decimal TotalCheque { get; set; }
    public decimal TotalLabor { get; set; }
    /// <summary>
    /// The balance is sent as its own field.
    /// </summary>
    public decimal Balance { get; set; }

    // لیست کارتخوان‌ها
    public List<DailyFinancialReportDetailDto> PosDetails { get; set; } = new();

    // لیست حسابهای بانکی
    public List<DailyFinancialReportDetailDto> TransferDetails { get; set; } = new();

    // شناسه تمام انواع کارمزد انتقال (فعال و غیرفعال) برای نمایش اقلامی که تراکنش ندارند
    public List<int> C2CTypeIds { get; set; } = new();

    /// <summary>
    /// Every transfer type id, so transfer lines can be listed even with no transactions.
    /// </summary>
    public List<int> TransferTypeIds { get; set; } = new();
}
