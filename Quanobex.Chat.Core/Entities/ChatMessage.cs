/*
 * One message stored in a conversation; its optional sender is a ChatUser found by the Identity id
 * string in SenderUserId.
 */
using Quanobex.Chat.Core.Enums;
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class ChatMessage : BaseEntity
{
    public int ConversationId { get; set; }
    public Conversation Conversation { get; set; } = null!;
    /// <summary>
    /// Null for messages no user sent (snapshots).
    /// </summary>
    public string? SenderUserId { get; set; }
    public ChatUser? Sender { get; set; }
    public string Content { get; set; } = string.Empty;
    public ChatMessageType Type { get; set; } = ChatMessageType.Text;
    /// <summary>
    /// Id of the replied-to message, kept as a plain number.
    /// </summary>
    public int? ReplyToId { get; set; }
    public string? AttachmentUrl { get; set; }
}
