namespace Quanobex.Shared.Application.Interfaces;

public interface IAppNotificationService
{
    /// <summary>
    /// The method argument is expected to be one of the SignalREvents names.
    /// </summary>
    Task SendToAllAsync(string method, object payload);
    Task SendToGroupAsync(string groupName, string method, object payload);
    /// <summary>
    /// Sends { Title, Message, Severity } to the group; Message is usually a JSON text.
    /// </summary>
    Task SendToGroupAsync(string groupName, string method, string title, string message, NotificationSeverity severity = NotificationSeverity.Info);
    Task SendToGroupsAsync(IEnumerable<string> groupNames, string method, object payload);
    Task SendToUserAsync(string userId, string method, object payload);
    Task SendToUsersAsync(IEnumerable<string> userIds, string method, object payload);
}
