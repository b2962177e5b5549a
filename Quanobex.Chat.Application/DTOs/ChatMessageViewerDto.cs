/*
 * A chat reader's user id, display name and last read time, if any.
 */
namespace Quanobex.Chat.Application.DTOs;

public class ChatMessageViewerDto
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTime? ReadAt { get; set; }
}
