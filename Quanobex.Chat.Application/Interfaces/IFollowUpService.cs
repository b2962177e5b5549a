using Quanobex.Chat.Application.DTOs;

namespace Quanobex.Chat.Application.Interfaces
{
    /// <summary>
    /// سرویس متمرکز مدیریت تاریخ پیگیری
    /// </summary>
    public interface IFollowUpService
    {
        /// <summary>
        /// ثبت یا بروزرسانی تاریخ پیگیری یک موجودیت به همراه لاگ تاریخچه خودکار
        /// </summary>
        Task SetFollowUpAsync(SetFollowUpDto dto);

        /// <summary>
        /// حذف تاریخ پیگیری یک موجودیت و ثبت در تاریخچه
        /// </summary>
        Task ClearFollowUpAsync(string type, string id);
    }
}
