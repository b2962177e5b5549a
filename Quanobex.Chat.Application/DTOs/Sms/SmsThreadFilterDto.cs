using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای دریافت فهرست رشته‌های پیامکی (Threads)
    /// </summary>
    public class SmsThreadFilterDto : BaseFilterDto
    {
        /// <summary>
        /// عبارت جستجو در عنوان رشته یا شماره تماس‌های عضو
        /// </summary>
        public string? Term { get; set; }

        /// <summary>
        /// مشخص می‌کند که آیا فهرست آرشیو شده‌ها مد نظر هستند یا خیر
        /// </summary>
        public bool IsArchived { get; set; } = false;
    }
}
