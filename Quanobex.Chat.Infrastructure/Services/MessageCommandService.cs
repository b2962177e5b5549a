/*
 * Stores chat messages either in a given conversation or in the context chat tied to a record's
 * entity type and id, and writes record snapshots as messages. A message without a conversation id
 * goes to the record's active context chat. If that chat doesn't exist, it is created and a
 * snapshot message is written first, so the snapshot precedes the user's message. Both public
 * methods share the context lookup and creation.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

public class MessageCommandService(
    ChatDbContext db,
    ICurrentUserService currentUser,
    IEnumerable<ISnapshotGenerator> snapshotGenerators) : IMessageCommandService
{
    public async Task<SendMessageResultDto> SaveMessageAsync(SendMessageDto input)
    {
        // me is the id returned by EnsureCurrentChatUserAsync, used both for the membership check
        // and as the sender of the saved message.
        var me = await db.EnsureCurrentChatUserAsync(currentUser);
        Conversation? conversation;
        ChatMessageDto? snapshot = null;

        if (input.ConversationId.HasValue)
        {
            // Members are loaded both for the membership check and for the MemberIds returned to
            // the caller.
            conversation = await db.Conversations.Include(c => c.Members)
                .FirstOrDefaultAsync(c => c.Id == input.ConversationId.Value)
                ?? throw new KeyNotFoundException("گفتگو یافت نشد.");
            // Only members may post into an explicit conversation; a missing conversation and a
            // non-member each throw before anything is saved.
            if (!conversation.Members.Any(m => m.MemberUserId == me))
                throw new UnauthorizedAccessException("شما عضو این گفتگو نیستید.");
        }
        else
        {
            // Without a conversation id, EntityType and EntityId are assumed to be set; only
            // non-archived context chats are found.
            conversation = await FindActiveContextAsync(input.EntityType!, input.EntityId!);
            if (conversation == null)
            {
                // The first message of a record's chat opens it, headed by the record's snapshot.
                conversation = await CreateContextAsync(input.EntityType!, input.EntityId!);
                // CreateContextAsync has already saved the new chat, so the lookup inside
                // TryCreateSnapshotAsync finds it and no second context chat is opened.
                snapshot = await TryCreateSnapshotAsync(new EntityContextDto { EntityType = input.EntityType, EntityId = input.EntityId });
            }
        }

        var message = new ChatMessage
        {
            ConversationId = conversation.Id,
            SenderUserId = me,
            Content = input.Content,
            Type = input.Type,
            ReplyToId = input.ReplyToId,
            AttachmentUrl = input.AttachmentUrl
        };
        db.ChatMessages.Add(message);
        await db.SaveChangesAsync();
        // The sender is loaded after the save so that ChatMessageQuery.ToDto can fill in sender
        // details on the returned message.
        await db.Entry(message).Reference(m => m.Sender).LoadAsync();

        return new SendMessageResultDto
        {
            Type = conversation.Type,
            Message = ChatMessageQuery.ToDto(message, me),
            Snapshot = snapshot,
            MemberIds = conversation.Members.Select(m => m.MemberUserId).ToList()
        };
    }

    public async Task<ChatMessageDto?> TryCreateSnapshotAsync(EntityContextDto dto)
    {
        // The first generator registered for the entity type is used; when there is none, or it
        // returns null, no message is written and null is returned.
        var generator = snapshotGenerators.FirstOrDefault(g => g.EntityType == dto.EntityType);
        if (generator == null) return null;

        var snapshot = await generator.GenerateSnapshotAsync(dto.EntityId!);
        if (snapshot == null) return null;

        // The snapshot goes into the record's active context chat, which is created if absent.
        var conversation = await FindActiveContextAsync(dto.EntityType!, dto.EntityId!)
            ?? await CreateContextAsync(dto.EntityType!, dto.EntityId!);
        // Snapshot messages carry no sender id and are converted for currentUser.UserId.
        var message = new ChatMessage
        {
            ConversationId = conversation.Id,
            Content = snapshot.Content,
            Type = ChatMessageType.Snapshot,
            AttachmentUrl = snapshot.AttachmentUrl
        };
        db.ChatMessages.Add(message);
        await db.SaveChangesAsync();
        return ChatMessageQuery.ToDto(message, currentUser.UserId);
    }

    /// <summary>
    /// Archived context chats are ignored, so once a record's chat is archived, its next message or
    /// snapshot opens a fresh one.
    /// </summary>
    private Task<Conversation?> FindActiveContextAsync(string entityType, string entityId) =>
        db.Conversations.Include(c => c.Members).FirstOrDefaultAsync(c =>
            c.Type == ConversationType.Context && c.RelatedEntityType == entityType && c.RelatedEntityId == entityId && !c.IsArchived);

    private async Task<Conversation> CreateContextAsync(string entityType, string entityId)
    {
        var conversation = new Conversation { Type = ConversationType.Context, RelatedEntityType = entityType, RelatedEntityId = entityId };
        db.Conversations.Add(conversation);
        // Saved at once so the conversation has an Id before any message references it.
        await db.SaveChangesAsync();
        return conversation;
    }
}
