namespace Quanobex.Chat.Core.Entities;

/// <summary>
/// A user as the chat knows them. The key is the Identity user id as a string, the form the
/// member, viewer and sender foreign keys carry.
/// </summary>
public class ChatUser
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
