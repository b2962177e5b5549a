/*
 * Adds the target conversation id to the shared paging filter for messages.
 */
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class MessageFilterDto : BaseFilterDto
    {
        public int ConversationId { get; set; }
    }
}
