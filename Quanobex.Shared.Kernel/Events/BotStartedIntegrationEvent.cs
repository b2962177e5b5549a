namespace Quanobex.Shared.Kernel.Events;

/// <summary>
/// A messenger bot received "/start &lt;payload&gt;" from a chat.
/// </summary>
public class BotStartedIntegrationEvent : IIntegrationEvent
{
    public string Provider { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
}
