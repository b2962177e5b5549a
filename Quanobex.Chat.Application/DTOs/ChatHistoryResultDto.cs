/*
 * Extends a paged list of chat messages with the last-read time and the archive flags for the
 * conversation.
 */
using System;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Application.DTOs
{
    public class ChatHistoryResultDto : PagedResultDto<ChatMessageDto>
    {
        public DateTime? LastReadAt { get; set; }
        public bool IsArchived { get; set; }
        public bool HasArchivedHistory { get; set; }
    }
}
