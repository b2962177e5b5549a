using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Chat.Application.Interfaces
{
    public interface ISnapshotGenerator
    {
        /// <summary>
        /// نوع هدفی که این سرویس مسئولیت تبدیل آن به اسنپ‌شات را بر عهده دارد (مثلاً "Invoice" یا "PaymentLeg")
        /// </summary>
        string EntityType { get; }

        /// <summary>
        /// تابع تبدیل شناسه جدول به یک پیام اسنپ‌شات کامل
        /// </summary>
        Task<ChatMessageDto?> GenerateSnapshotAsync(string entityId);
    }
}
