using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Chat.Infrastructure.Services;

namespace Quanobex.Chat.Module.Hubs;

/// <summary>
/// The chat hub. Clients join the group of an open conversation ("Conversation_{id}") or record
/// chat ("{entityType}_{entityId}") and send every chat message through SendMessage.
/// </summary>
[Authorize]
public class QuanobexChatHub(
    ChatDbContext db,
    IHttpContextAccessor httpContextAccessor,
    IMessageCommandService messageCommand,
    IChatNotificationService notifications) : Hub
{
    public async Task JoinConversation(int conversationId)
    {
        var userId = Context.User?.FindFirst("nameid")?.Value;
        if (!await db.ConversationMembers.AnyAsync(m => m.ConversationId == conversationId && m.MemberUserId == userId))
            throw new HubException("شما عضو این گفتگو نیستید.");
        await Groups.AddToGroupAsync(Context.ConnectionId, ConversationChatService.ConversationGroup(conversationId));
    }

    public Task LeaveConversation(int conversationId) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, ConversationChatService.ConversationGroup(conversationId));

    public Task JoinEntityChat(string entityType, string entityId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, ContextChatService.ContextGroup(entityType, entityId));

    public Task LeaveEntityChat(string entityType, string entityId) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, ContextChatService.ContextGroup(entityType, entityId));

    /// <summary>
    /// Saves the message, then sends it to the record's group, or to the members of a private or
    /// group conversation with an inbox notification.
    /// </summary>
    public async Task<SendMessageResultDto> SendMessage(SendMessageDto input)
    {
        // A hub call has no request of its own; the claims-based current user reads the connection's user.
        httpContextAccessor.HttpContext ??= new DefaultHttpContext { User = Context.User! };
        var result = await messageCommand.SaveMessageAsync(input);
        // The caller's copy says IsMe; the copy pushed to the others doesn't.
        var pushed = JsonSerializer.Deserialize<ChatMessageDto>(JsonSerializer.Serialize(result.Message))!;
        pushed.IsMe = false;
        if (result.Type == ConversationType.Context)
        {
            var group = ContextChatService.ContextGroup(input.EntityType!, input.EntityId!);
            if (result.Snapshot != null) await notifications.SendMessageToGroupAsync(group, result.Snapshot);
            await notifications.SendMessageToGroupAsync(group, pushed);
            await notifications.SendNotificationToAllAsync(input.EntityType!, input.EntityId!, Context.User?.FindFirst("unique_name")?.Value ?? string.Empty);
        }
        else
        {
            var conversationId = ((ChatMessageDto)result.Message!).ConversationId;
            await notifications.SendMessageToUsersAsync(result.MemberIds, pushed);
            await notifications.SendConversationNotificationAsync(result.MemberIds, conversationId);
        }
        return result;
    }
}
