/*
 * Serves the chat of a record named by entity type and id. It reads a page of the active
 * conversation with read state, marks it read, lists records with unread messages, toggles
 * archive, pages archived history and posts action messages. Every record lookup goes through
 * Contexts, so all methods see the same context conversations. New messages are written by
 * IMessageCommandService and pushed to the record's SignalR group.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// A record's chat is its latest context conversation while not archived; archiving it closes it,
/// and the next message opens a new one.
/// </summary>
public class ContextChatService(
    ChatDbContext db,
    ICurrentUserService currentUser,
    IDateTime dateTime,
    IMessageCommandService messageCommand,
    IChatNotificationService notifications) : IContextChatService
{
    public async Task<object> GetContextMessagesAsync(EntityContextDto dto)
    {
        // Only the newest conversation counts: when it is archived or absent, activeId 0 matches
        // no conversation, so the page and reader list are empty.
        var latest = await Contexts(dto).OrderByDescending(c => c.Id).FirstOrDefaultAsync();
        var activeId = latest is { IsArchived: false } ? latest.Id : 0;

        var result = await ChatMessageQuery.GetPageAsync(
            db.ChatMessages.Where(m => m.ConversationId == activeId), dto, currentUser.UserId, await ReadersAsync(activeId));
        // Null when the caller has no viewer row on the active conversation.
        result.LastReadAt = await db.ConversationViewers
            .Where(v => v.ConversationId == activeId && v.ViewerUserId == currentUser.UserId)
            .Select(v => (DateTime?)v.LastReadAt).FirstOrDefaultAsync();
        result.IsArchived = latest?.IsArchived ?? false;
        // True when any conversation of the record is archived, whatever state the newest one has.
        result.HasArchivedHistory = await Contexts(dto).AnyAsync(c => c.IsArchived);
        return result;
    }

    public async Task MarkAsReadAsync(EntityContextDto dto)
    {
        // Takes an unarchived conversation without ordering by id; with none, nothing is saved or
        // sent.
        var active = await Contexts(dto).FirstOrDefaultAsync(c => !c.IsArchived);
        if (active == null) return;

        // The viewer row points at a ChatUser, so the caller's row is ensured before it is added.
        var me = await db.EnsureCurrentChatUserAsync(currentUser);
        var viewer = await db.ConversationViewers.FirstOrDefaultAsync(v => v.ConversationId == active.Id && v.ViewerUserId == me);
        if (viewer == null)
        {
            viewer = new ConversationViewer { ConversationId = active.Id, ViewerUserId = me! };
            db.ConversationViewers.Add(viewer);
        }
        viewer.LastReadAt = dateTime.Now;
        await db.SaveChangesAsync();

        // The receipt goes to the record's group: for EntityType "A" and EntityId "42" the group
        // is "A_42".
        await notifications.SendReadReceiptToGroupAsync(ContextGroup(dto.EntityType!, dto.EntityId!),
            new { entityType = dto.EntityType, entityId = dto.EntityId, userId = me, readAt = viewer.LastReadAt });
    }

    public async Task<IEnumerable<int>> GetUnreadEntityIdsAsync(EntityTypeFilterDto dto)
    {
        var me = currentUser.UserId;
        // A record is unread when its unarchived conversation has a message from someone else and
        // the caller has no viewer row with LastReadAt at or after that message.
        var entityIds = await db.Conversations
            .Where(c => c.Type == ConversationType.Context && c.RelatedEntityType == dto.EntityType && !c.IsArchived
                && c.Messages.Any(m => m.SenderUserId != me
                    && !c.Viewers.Any(v => v.ViewerUserId == me && v.LastReadAt >= m.CreatedAt)))
            .Select(c => c.RelatedEntityId)
            .ToListAsync();

        // Record ids are kept as text; the ones that are not numbers are left out.
        return entityIds.Select(id => int.TryParse(id, out var n) ? (int?)n : null)
            .Where(n => n.HasValue).Select(n => n!.Value).Distinct().ToList();
    }

    public async Task ToggleArchiveAsync(EntityContextDto dto)
    {
        var latest = await Contexts(dto).OrderByDescending(c => c.Id).FirstOrDefaultAsync();
        if (latest == null) return;

        // Toggling twice restores the same conversation; archive time and user are set only while
        // it is archived.
        latest.IsArchived = !latest.IsArchived;
        latest.ArchivedAt = latest.IsArchived ? dateTime.Now : null;
        latest.ArchivedBy = latest.IsArchived ? currentUser.UserId : null;
        await db.SaveChangesAsync();
    }

    public async Task<object> GetArchivedMessagesAsync(EntityContextDto dto)
    {
        // All archived conversations of the record are paged together by message id.
        var archivedIds = await Contexts(dto).Where(c => c.IsArchived).Select(c => c.Id).ToListAsync();
        var result = await ChatMessageQuery.GetPageAsync(
            db.ChatMessages.Where(m => archivedIds.Contains(m.ConversationId)), dto, currentUser.UserId, new List<ChatMessageViewerDto>());
        result.IsArchived = true;
        result.HasArchivedHistory = archivedIds.Count > 0;
        return result;
    }

    public async Task AddUserActionMessageAsync(EntityContextDto dto, string actionDescription)
    {
        // The message is addressed by EntityType and EntityId, not by a ConversationId.
        var result = await messageCommand.SaveMessageAsync(new SendMessageDto
        {
            EntityType = dto.EntityType,
            EntityId = dto.EntityId,
            Content = actionDescription,
            Type = ChatMessageType.Action
        });
        var group = ContextGroup(dto.EntityType!, dto.EntityId!);
        // A returned snapshot is pushed to the group before the action message itself.
        if (result.Snapshot != null) await notifications.SendMessageToGroupAsync(group, result.Snapshot);
        await notifications.SendMessageToGroupAsync(group, result.Message!);
    }

    /// <summary>
    /// The SignalR group of a record's chat.
    /// </summary>
    public static string ContextGroup(string entityType, string entityId) => entityType + "_" + entityId;

    /// <summary>
    /// Context conversations of one record, archived or not, matched on the exact type and id text.
    /// </summary>
    private IQueryable<Conversation> Contexts(EntityContextDto dto) =>
        db.Conversations.Where(c => c.Type == ConversationType.Context && c.RelatedEntityType == dto.EntityType && c.RelatedEntityId == dto.EntityId);

    /// <summary>
    /// Every viewer row of the conversation, which GetPageAsync uses to work out who has read each
    /// message.
    /// </summary>
    private Task<List<ChatMessageViewerDto>> ReadersAsync(int conversationId) =>
        db.ConversationViewers
            .Where(v => v.ConversationId == conversationId)
            .Select(v => new ChatMessageViewerDto { UserId = v.ViewerUserId, DisplayName = v.Viewer!.DisplayName, ReadAt = v.LastReadAt })
            .ToListAsync();
}
