namespace Quanobex.Chat.Core.Enums;

public enum ConversationType
{
    /// <summary>
    /// Zero is the default, matching the Conversation.Type initializer.
    /// </summary>
    Context  = 0, // Default — linked to an entity (org, warehouse, person, invoice)
    Private  = 1, // Direct messages between two users
    Group    = 2, // Named multi-member group
    Channel  = 3  // Broadcast-style channel
}
