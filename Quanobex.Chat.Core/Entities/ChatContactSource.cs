/*
 * Links one ChatContact, by ChatContactId, to an external source, by ExternalSourceId, with a
 * display title and a legacy id. ChatContact.Sources holds these rows for a contact.
 */
using Quanobex.Shared.Kernel.Domain;

namespace Quanobex.Chat.Core.Entities;

public class ChatContactSource : BaseEntity
{
    public int ChatContactId { get; set; }
    public ChatContact Contact { get; set; } = null!;
    public int ExternalSourceId { get; set; } // e.g., ID of ConversationSource
    public string Title { get; set; } = string.Empty; // e.g., "Sales"
    public int LegacyId { get; set; }
}
