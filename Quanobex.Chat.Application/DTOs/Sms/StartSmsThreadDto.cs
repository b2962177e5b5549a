using System.Collections.Generic;

namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای ایجاد ترد پیامکی جدید
    /// </summary>
    public class StartSmsThreadDto
    {
        /// <summary>
        /// عنوان گروه (در صورت ارسال دسته جمعی یا چند نفره الزامی)
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// لیست شناسه‌های مخاطبان انتخاب شده
        /// </summary>
        public List<int> ContactIds { get; set; } = new();

        /// <summary>
        /// متن اولین پیام/پیام دسته جمعی پیامکی
        /// </summary>
        public string? InitialMessage { get; set; }
    }
}
