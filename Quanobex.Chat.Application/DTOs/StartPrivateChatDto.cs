/*
 * Names the other user for a private chat, with an optional first message.
 */
namespace Quanobex.Chat.Application.DTOs
{
    public class StartPrivateChatDto
    {
        public string TargetUserId { get; set; } = default!;

        
        public string? InitialMessage { get; set; }
    }
}
