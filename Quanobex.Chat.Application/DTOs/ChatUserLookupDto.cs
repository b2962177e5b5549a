/*
 * Id, username and display name of one chat user for lookups.
 */
namespace Quanobex.Chat.Application.DTOs;

public class ChatUserLookupDto
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
