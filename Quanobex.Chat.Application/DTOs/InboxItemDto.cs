using System;

namespace Quanobex.Chat.Application.DTOs
{
    public class InboxItemDto
    {
        public int ConversationId { get; set; }
        /// <summary>
        /// Title depends on Type: the other user's name in a private chat, the group's name in a
        /// group.
        /// </summary>
        public string Title { get; set; } = string.Empty; // در چت خصوصی: نام کاربر مقابل / در گروه: نام گروه
        public Chat.Core.Enums.ConversationType Type { get; set; }
        public string LastMessageContent { get; set; } = string.Empty;
        public DateTime? LastMessageDate { get; set; }
        /// <summary>
        /// Unread messages for the current user only.
        /// </summary>
        public int UnreadCount { get; set; }
    }
}
