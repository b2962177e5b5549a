/*
 * Pushes a named client method with a payload to everyone, to one or several groups, or to one or
 * several users; every call returns a task.
 */
namespace Quanobex.Shared.Application.Interfaces;

public interface IAppNotificationService
{
    Task SendToAllAsync(string method, object payload);
    Task SendToGroupAsync(string groupName, string method, object payload);
    Task SendToGroupsAsync(IEnumerable<string> groupNames, string method, object payload);
    Task SendToUserAsync(string userId, string method, object payload);
    Task SendToUsersAsync(IEnumerable<string> userIds, string method, object payload);
}
