/*
 * Returns the saved message's conversation type, the message and snapshot as untyped objects, and
 * a list of member ids.
 */
using Quanobex.Chat.Core.Enums;

namespace Quanobex.Chat.Application.DTOs
{
    public class SendMessageResultDto
    {
        public ConversationType Type { get; set; } 
        public object? Message { get; set; } 
        public object? Snapshot { get; set; }
        public List<string> MemberIds { get; set; } = new();
    }
}
