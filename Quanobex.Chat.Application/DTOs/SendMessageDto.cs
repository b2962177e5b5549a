using Quanobex.Chat.Core.Enums;

namespace Quanobex.Chat.Application.DTOs;

/// <summary>
/// A message for a private or group conversation (ConversationId) or for a record's chat
/// (EntityType and EntityId).
/// </summary>
public class SendMessageDto
{
    public int? ConversationId { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string Content { get; set; } = string.Empty;
    public int? ReplyToId { get; set; }
    public string? AttachmentUrl { get; set; }
    public ChatMessageType Type { get; set; } = ChatMessageType.Text;
}
