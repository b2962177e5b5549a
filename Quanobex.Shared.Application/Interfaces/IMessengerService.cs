namespace Quanobex.Shared.Application.Interfaces;

/// <summary>
/// سرویس ارسال پیام مستقیم به مخاطبان (پدیار، پیج سازمانی و پیام‌رسان‌های پیگیر)
/// </summary>
public interface IMessengerService
{
    /// <summary>
    /// ارسال متن و فایل (تصویر/سند) به یک مخاطب یا گروه مشخص
    /// </summary>
    /// <param name="provider">نام درگاه (پدیار، بله، ایتا، روبیکا، پیج)</param>
    /// <param name="targetId">شناسه گیرنده، آدرس کانال عمومی یا کدهای چت واتساپ</param>
    /// <param name="text">متن پیام</param>
    /// <param name="fileUrl">نشانی مستقیم فیزیکی یا اینترنتی فایل پیوست</param>
    Task<bool> SendMessageAsync(string provider, string targetId, string text, string? fileUrl = null, CancellationToken ct = default);
}
