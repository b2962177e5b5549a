using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Quanobex.Shared.Infrastructure.Hubs;

/// <summary>
/// The application's push channel (see SignalREvents); AppNotificationService sends through it.
/// Clients join the groups they listen to, e.g. "CarBarOperators".
/// </summary>
[Authorize]
public class QuanobexAppHub : Hub
{
    public Task JoinGroup(string groupName) => Groups.AddToGroupAsync(Context.ConnectionId, groupName);

    public Task LeaveGroup(string groupName) => Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
}
