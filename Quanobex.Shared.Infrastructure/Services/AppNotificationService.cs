/*
 * Pushes SignalR messages from server code to connected clients of one hub, addressed to everyone,
 * to groups or to users. Each method forwards a method name and payload to the hub context; only
 * the broadcast to everyone catches and logs send failures, while the other methods let exceptions
 * reach the caller.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Infrastructure.Hubs;

namespace Quanobex.Shared.Infrastructure.Services;

public class AppNotificationService : IAppNotificationService
{
    private readonly IHubContext<QuanobexAppHub> _hubContext;
    private readonly ILogger<AppNotificationService> _logger;

    public AppNotificationService(IHubContext<QuanobexAppHub> hubContext, ILogger<AppNotificationService> logger)
    {
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <summary>
    /// The services call this after their changes are committed, so a failed send is only logged
    /// and never reaches the caller's rollback.
    /// </summary>
    public async Task SendToAllAsync(string method, object payload)
    {
        try
        {
            await _hubContext.Clients.All.SendAsync(method, payload);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ارسال اعلان {Method} به کاربران انجام نشد.", method);
        }
    }

    /// <summary>
    /// Unlike SendToAllAsync, a failed send here is not caught, so the exception reaches the
    /// caller.
    /// </summary>
    public async Task SendToGroupAsync(string groupName, string method, object payload)
    {
        await _hubContext.Clients.Group(groupName).SendAsync(method, payload);
    }

    public async Task SendToGroupsAsync(IEnumerable<string> groupNames, string method, object payload)
    {
        await _hubContext.Clients.Groups(groupNames).SendAsync(method, payload);
    }

    /// <summary>
    /// The user id is matched by SignalR's user identifier, not by connection id.
    /// </summary>
    public async Task SendToUserAsync(string userId, string method, object payload)
    {
        await _hubContext.Clients.User(userId).SendAsync(method, payload);
    }
    
    public async Task SendToUsersAsync(IEnumerable<string> userIds, string method, object payload)
    {
        await _hubContext.Clients.Users(userIds).SendAsync(method, payload);
    }
}
