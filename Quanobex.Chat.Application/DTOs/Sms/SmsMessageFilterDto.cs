using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای فیلتر و صفحه‌بندی پیام‌های یک رشته پیامکی خاص
    /// </summary>
    public class SmsMessageFilterDto : BaseFilterDto
    {
        /// <summary>
        /// Zero when not supplied; no range validation is done at this layer.
        /// </summary>
        public int ThreadId { get; set; }
    }
}
