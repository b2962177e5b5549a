namespace Quanobex.Trading.Application.DTOs.Settings;

/// <summary>
/// Driver list defaults and the draft validity window.
/// </summary>
public class DriverSettingsDto
{
    // --- دیفالت‌های جستجو ---
    public bool ShowTrafficTypeColumn { get; set; } = false;
    public bool ShowSourcesColumn { get; set; } = true;

    // ⏳ مدت زمان اعتبار لیست موقت فاکتور (بر حسب ساعت)
    public int FreightPaymentDraftValidityHours { get; set; } = 6;
}
