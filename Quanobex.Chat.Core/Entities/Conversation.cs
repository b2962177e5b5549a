/*
 * Models a chat conversation of a ConversationType, which defaults to Context, and can tie it to a
 * related entity through a type name and a string id. It also carries archive state and
 * navigations to an optional detail record, its messages, its viewers and its members.
 */
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Chat.Core.Enums;

namespace Quanobex.Chat.Core.Entities;

public class Conversation : BaseEntity
{
    public string? Title { get; set; }
    public ConversationType Type { get; set; } = ConversationType.Context;
    public string? RelatedEntityType { get; set; } // e.g., 'SaleInvoice'
    public string? RelatedEntityId { get; set; }   // e.g., '12345'

    // Archive fields
    public bool IsArchived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public string? ArchivedBy { get; set; }

    // Navigation
    public ConversationDetail? Detail { get; set; }
    public ICollection<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
    public ICollection<ConversationViewer> Viewers { get; set; } = new List<ConversationViewer>();
    public ICollection<ConversationMember> Members { get; set; } = new List<ConversationMember>();
}
