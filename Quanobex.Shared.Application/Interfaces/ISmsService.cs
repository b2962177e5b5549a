namespace Quanobex.Shared.Application.Interfaces;

/// <summary>
/// سرویس ارسال پیامک با پشتیبانی از الگوهای ثابت ippanel
/// </summary>
public interface ISmsService
{
    /// <summary>
    /// ارسال پیامک با استفاده از الگو (Pattern)
    /// </summary>
    /// <param name="mobile">شماره موبایل گیرنده</param>
    /// <param name="patternCode">کد الگوی ثبت شده در ippanel</param>
    /// <param name="parameters">لیست متغیرهای پویای الگو به صورت Dictionary</param>
    Task<bool> SendPatternAsync(string mobile, string patternCode, Dictionary<string, string> parameters);

    /// <summary>
    /// ارسال پیامک ساده تکی
    /// </summary>
    Task<bool> SendSmsAsync(string mobile, string message);

    /// <summary>
    /// ارسال پیامک گروهی به چندین شماره
    /// </summary>
    Task<bool> SendBulkSmsAsync(IEnumerable<string> mobiles, string message);
}
