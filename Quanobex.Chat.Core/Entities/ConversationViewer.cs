/*
 * Tracks when a user, identified by a string id, last read a conversation. Unlike on
 * ConversationMember, LastReadAt here is required rather than nullable.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class ConversationViewer : BaseEntity
{
    public int ConversationId { get; set; }
    public Conversation Conversation { get; set; } = null!;

    public string ViewerUserId { get; set; } = string.Empty;
    public ChatUser? Viewer { get; set; }

    public DateTime LastReadAt { get; set; }
}
