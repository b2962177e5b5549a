using Quanobex.Chat.Application.DTOs.Sms;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;


namespace Quanobex.Chat.Application.Interfaces
{
    public interface ISmsMessengerService
    {
        /// <summary>
        /// ارسال یک پیام پیامکی در یک ترد مشخص
        /// </summary>
        Task SendMessageToThreadAsync(int threadId, string text, CancellationToken ct = default);

        /// <summary>
        /// ایجاد ترد پیامکی جدید در صورت تغییر مخاطبان یا بازیابی ترد قبلی
        /// </summary>
        Task<int> GetOrCreateThreadAsync(StartSmsThreadDto input, CancellationToken ct = default);

        /// <summary>
        /// دریافت فهرست صفحه‌بندی و فیلترشده تمام رشته‌های پیام کوتاه
        /// </summary>
        Task<PagedResultDto<SmsThreadListDto>> GetPagedThreadsAsync(SmsThreadFilterDto filter, CancellationToken ct = default);

        /// <summary>
        /// دریافت تاریخچه پیام‌های صفحه‌بندی شده یک ترد مشخص
        /// </summary>
        Task<PagedResultDto<SmsMessageDto>> GetThreadMessagesAsync(SmsMessageFilterDto filter, CancellationToken ct = default);

        /// <summary>
        /// تغییر وضعیت بایگانی یک ترد مشخص
        /// </summary>
        Task ToggleArchiveThreadAsync(int threadId, CancellationToken ct = default);

        /// <summary>
        /// دریافت لیست مشخصات کامل مخاطبان حاضر در یک ترد جهت ویرایش
        /// </summary>
        Task<List<SmsThreadMemberDto>> GetThreadMembersAsync(int threadId, CancellationToken ct = default);

        /// <summary>
        /// ویرایش عنوان و اعضای ترد که پیشتر ساخته شده است
        /// </summary>
        Task UpdateThreadAsync(int threadId, UpdateSmsThreadDto input, CancellationToken ct = default);


        /// <summary>
        /// درخواست ارسال مجدد یک پیام پیامکی FAILED شده
        /// </summary>
        Task RetryMessageAsync(int messageId, CancellationToken ct = default);

        /// <summary>
        /// حذف منطقی یک پیام پیامکی از رشته
        /// </summary>
        Task DeleteMessageAsync(int messageId, CancellationToken ct = default);

        /// <summary>
        /// حذف منطقی یک رشته پیامکی کامل
        /// </summary>
        Task DeleteThreadAsync(int threadId, CancellationToken ct = default);
    }
}
