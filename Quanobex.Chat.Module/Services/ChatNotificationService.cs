/*
 * Sends chat events through the chat hub's context, so services can push to clients without being
 * inside a hub call. Group methods reach the connections that joined that group name through the
 * hub's Join methods. User and Users address users by the id the registered user id provider
 * returns, which the host takes from the nameid claim. All reaches every connection on the chat
 * hub.
 */
using Microsoft.AspNetCore.SignalR;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Module.Hubs;
using Quanobex.Shared.Application.Constants;

namespace Quanobex.Chat.Module.Services;

/// <summary>
/// Chat events on the chat hub, one SignalREvents name per method.
/// </summary>
public class ChatNotificationService(IHubContext<QuanobexChatHub> hubContext) : IChatNotificationService
{
    /// <summary>
    /// ReceiveMessage also carries conversation messages in SendMessageToUsersAsync, so clients get
    /// record messages and conversation messages on one event.
    /// </summary>
    public Task SendMessageToGroupAsync(string groupName, object message) =>
        hubContext.Clients.Group(groupName).SendAsync(SignalREvents.ReceiveMessage, message);

    /// <summary>
    /// Goes to every chat hub connection, not only the record's group. The payload has entityType
    /// and entityId, while the conversation form of MessageNotification carries conversationId
    /// instead.
    /// </summary>
    public Task SendNotificationToAllAsync(string entityType, string entityId, string senderUsername) =>
        hubContext.Clients.All.SendAsync(SignalREvents.MessageNotification, new { entityType, entityId, senderUsername });

    public Task SyncFinishedAsync(string entityType, string entityId) =>
        hubContext.Clients.All.SendAsync(SignalREvents.SyncFinished, new { entityType, entityId });

    public Task SendReadReceiptToGroupAsync(string groupName, object readReceipt) =>
        hubContext.Clients.Group(groupName).SendAsync(SignalREvents.MessagesRead, readReceipt);

    /// <summary>
    /// A user with several connections gets the message on each one.
    /// </summary>
    public Task SendMessageToUsersAsync(IEnumerable<string> userIds, object message) =>
        hubContext.Clients.Users(userIds).SendAsync(SignalREvents.ReceiveMessage, message);

    public Task SendConversationNotificationAsync(IEnumerable<string> userIds, int conversationId) =>
        hubContext.Clients.Users(userIds).SendAsync(SignalREvents.MessageNotification, new { conversationId });

    public Task NotifyUserAddedToGroupAsync(string userId, int conversationId, string title, string addedByUserId) =>
        hubContext.Clients.User(userId).SendAsync(SignalREvents.AddedToGroup, new { conversationId, title, addedByUserId });

    public Task NotifyGroupMemberJoinedAsync(IEnumerable<string> memberIds, int conversationId, string newMemberId) =>
        hubContext.Clients.Users(memberIds).SendAsync(SignalREvents.MemberJoined, new { conversationId, newMemberId });

    public Task NotifyUserRemovedFromGroupAsync(string userId, int conversationId) =>
        hubContext.Clients.User(userId).SendAsync(SignalREvents.RemovedFromGroup, new { conversationId });

    public Task NotifyGroupMemberLeftAsync(IEnumerable<string> memberIds, int conversationId, string removedMemberId) =>
        hubContext.Clients.Users(memberIds).SendAsync(SignalREvents.MemberLeft, new { conversationId, removedMemberId });
}
