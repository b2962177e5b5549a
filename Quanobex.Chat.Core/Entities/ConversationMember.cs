/*
 * Records one user's membership in a conversation, keyed by ConversationId and a string user id.
 * The role defaults to Member, JoinedAt defaults to the UTC time the object is created, and
 * LastReadAt stays null until it is set.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Chat.Core.Enums;

namespace Quanobex.Chat.Core.Entities;

public class ConversationMember : BaseEntity
{
    public int ConversationId { get; set; }
    public Conversation Conversation { get; set; } = null!;
    public string MemberUserId { get; set; } = string.Empty;
    public ChatUser? Member { get; set; }
    public ConversationMemberRole Role { get; set; } = ConversationMemberRole.Member;
    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastReadAt { get; set; }
}
