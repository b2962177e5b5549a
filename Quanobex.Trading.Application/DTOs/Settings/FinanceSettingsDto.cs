/*
 * Holds accounting-document date defaults: a day offset that starts at 0, three flags that start
 * false, and CodeDigits of 2.
 */
namespace Quanobex.Trading.Application.DTOs.Settings;

public class FinanceSettingsDto
{
    // --- تنظیمات سند حسابداری ---
    public int DefaultTransactionDateOffset { get; set; } = 0;
    public bool UseBusinessDaysForDateOffset { get; set; } = false;
    public bool DefaultTransactionDateToOffset { get; set; } = false;
    public bool DefaultSettlementDateToOffset { get; set; } = false;
    public int CodeDigits { get; set; } = 2;
}
