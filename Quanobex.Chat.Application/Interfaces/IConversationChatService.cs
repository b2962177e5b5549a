/*
 * Manages chats by conversation id: finding or creating private chats, creating groups and
 * changing their members, listing the inbox, paging messages and members, and setting read and
 * archive state.
 */
using Quanobex.Chat.Application.DTOs;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;


namespace Quanobex.Chat.Application.Interfaces
{
   

    public interface IConversationChatService
    {
        /// <summary>
        /// The result is nullable, so callers must handle the case with no id, while the
        /// get-or-create call below always returns a plain id.
        /// </summary>
        Task<int?> CheckExistingPrivateChatAsync(string targetUserId);
        Task<int> GetOrCreatePrivateConversationAsync(StartPrivateChatDto dto);
        Task<int> CreateGroupConversationAsync(CreateGroupDto dto);
        Task AddMemberToGroupAsync(GroupMemberActionDto dto);
        Task RemoveMemberFromGroupAsync(GroupMemberActionDto dto);
        Task<PagedResultDto<InboxItemDto>> GetUserInboxAsync(InboxFilterDto filter);
        Task<object> GetConversationMessagesAsync(MessageFilterDto filter);
        Task MarkConversationAsReadAsync(int conversationId);
        Task ToggleArchiveConversationAsync(int conversationId);
        Task<object> GetGroupMembersAsync(GroupMemberFilterDto filter);
    }
}
