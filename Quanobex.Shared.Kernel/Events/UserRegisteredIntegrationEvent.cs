/*
 * Event with a user's id; both name fields may be null.
 */
namespace Quanobex.Shared.Kernel.Events;

public class UserRegisteredIntegrationEvent : IIntegrationEvent
{
    public string UserId { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? DisplayName { get; set; }
}
