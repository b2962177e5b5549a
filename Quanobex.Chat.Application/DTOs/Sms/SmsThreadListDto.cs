using System;
using Quanobex.Chat.Core.Enums;

namespace Quanobex.Chat.Application.DTOs.Sms
{
    /// <summary>
    /// DTO برای نمایش اطلاعات هر ترد در لیست رشته‌های پیامکی
    /// </summary>
    public class SmsThreadListDto
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public SmsThreadType Type { get; set; }
        public string LastMessageContent { get; set; } = string.Empty;
        public DateTime? LastMessageDate { get; set; }
        public bool IsArchived { get; set; }
        /// <summary>
        /// Count of members in the thread.
        /// </summary>
        public int MembersCount { get; set; }
    }
}
