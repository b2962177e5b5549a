/*
 * Adds a conversation id to the shared paging filter for member lists.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class GroupMemberFilterDto : BaseFilterDto
    {
        public int ConversationId { get; set; }
    }
}
