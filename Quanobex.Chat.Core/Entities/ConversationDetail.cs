using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

/// <summary>
/// Extended metadata for a Conversation.
/// </summary>
public class ConversationDetail : BaseEntity
{
    /// <summary>
    /// Holds the conversation's foreign key, giving at most one detail row per conversation through
    /// the Detail navigation.
    /// </summary>
    public int ConversationId { get; set; }
    public Conversation Conversation { get; set; } = null!;

    /// <summary>Short description shown under the title (group/channel).</summary>
    public string? Description { get; set; }

    /// <summary>URL to avatar image for the group or channel.</summary>
    public string? AvatarUrl { get; set; }

    /// <summary>Public invite link.</summary>
    public string? InviteLink { get; set; }
}
