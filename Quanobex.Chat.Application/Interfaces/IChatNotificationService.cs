using System.Collections.Generic;

namespace Quanobex.Chat.Application.Interfaces
{
    public interface IChatNotificationService
    {
        /// <summary>
        /// ارسال پیام به یک گروه خاص در SignalR بر اساس نام گروه
        /// </summary>
        Task SendMessageToGroupAsync(string groupName, object message);

        /// <summary>
        /// ارسال نوتیفیکیشن عمومی به تمام کاربران درگیر در یک موجودیت
        /// </summary>
        Task SendNotificationToAllAsync(string entityType, string entityId, string senderUsername);

        /// <summary>
        /// اطلاع‌رسانی اتمام همگام‌سازی یک موجودیت به تمام کاربران
        /// </summary>
        Task SyncFinishedAsync(string entityType, string entityId);

        /// <summary>
        /// ارسال تایید دیده شدن برای فعال‌سازی تیک‌های آبی در پیام
        /// </summary>
        Task SendReadReceiptToGroupAsync(string groupName, object readReceipt);

        /// <summary>
        /// ارسال پیام مستقیم به لیستی از کاربران برای صندوق ورودی
        /// </summary>
        Task SendMessageToUsersAsync(IEnumerable<string> userIds, object message);

        /// <summary>
        /// Signals only the conversation id, so recipients have to fetch the content themselves.
        /// </summary>
        Task SendConversationNotificationAsync(IEnumerable<string> userIds, int conversationId);
        Task NotifyUserAddedToGroupAsync(string userId, int conversationId, string title, string addedByUserId);
        /// <summary>
        /// Notifies the current members about a newcomer, separate from
        /// NotifyUserAddedToGroupAsync, which tells the added user.
        /// </summary>
        Task NotifyGroupMemberJoinedAsync(IEnumerable<string> memberIds, int conversationId, string newMemberId);
        Task NotifyUserRemovedFromGroupAsync(string userId, int conversationId);
        /// <summary>
        /// Notifies the remaining members, separate from NotifyUserRemovedFromGroupAsync, which
        /// tells the removed user.
        /// </summary>
        Task NotifyGroupMemberLeftAsync(IEnumerable<string> memberIds, int conversationId, string removedMemberId);

    }

}
