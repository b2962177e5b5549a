/*
 * Lists and creates tags and attaches them to or detaches them from records identified by entity
 * type and id. Attaching and detaching each save the link and a history entry holding the tag
 * title together. Then they post a notice into the record's context chat.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

public class TagService(
    ChatDbContext db,
    ICurrentUserService currentUser,
    IContextChatService contextChat) : ITagService
{
    /// <summary>
    /// Sorted by title.
    /// </summary>
    public Task<List<TagDto>> GetAllTagsAsync() =>
        db.Tags.OrderBy(t => t.Title).Select(t => new TagDto { Id = t.Id, Title = t.Title, Color = t.Color }).ToListAsync();

    public async Task<TagDto> CreateTagAsync(TagDto dto)
    {
        var tag = new Tag { Title = dto.Title, Color = dto.Color };
        db.Tags.Add(tag);
        await db.SaveChangesAsync();
        // The database-generated id is written back into the same dto that is returned.
        dto.Id = tag.Id;
        return dto;
    }

    public async Task AssignTagAsync(AssignTagDto dto)
    {
        // An unknown tag id throws before anything changes.
        var tag = await db.Tags.FindAsync(dto.TagId) ?? throw new KeyNotFoundException("تگ یافت نشد.");
        // Assigning a tag the record already has returns quietly, with no history entry or
        // message.
        if (await db.EntityTags.AnyAsync(t => t.TagId == dto.TagId && t.EntityType == dto.EntityType && t.EntityId == dto.EntityId)) return;

        db.EntityTags.Add(new EntityTag { TagId = dto.TagId, EntityType = dto.EntityType, EntityId = dto.EntityId });
        db.EntityActionLogs.Add(EntityHistory.Entry(currentUser, dto.EntityType, dto.EntityId, ActionType.TagAdded, dto.LegacyId, dto.Title, tag.Title));
        await db.SaveChangesAsync();

        await contextChat.AddUserActionMessageAsync(new EntityContextDto { EntityType = dto.EntityType, EntityId = dto.EntityId },
            $"تگ «{tag.Title}» افزوده شد.");
    }

    public async Task UnassignTagAsync(int tagId, string type, string id)
    {
        // The tag is included so its title is available for the history entry and the notice after
        // the link is removed.
        var entityTag = await db.EntityTags.Include(t => t.Tag)
            .FirstOrDefaultAsync(t => t.TagId == tagId && t.EntityType == type && t.EntityId == id);
        // Unassigning a tag the record doesn't have does nothing.
        if (entityTag == null) return;

        // The legacy id and title come from the record's latest saved history entry, or stay null
        // when it has none.
        var last = await EntityHistory.LastAsync(db, type, id);
        db.EntityTags.Remove(entityTag);
        db.EntityActionLogs.Add(EntityHistory.Entry(currentUser, type, id, ActionType.TagRemoved, last?.LegacyId, last?.Title, entityTag.Tag.Title));
        await db.SaveChangesAsync();

        await contextChat.AddUserActionMessageAsync(new EntityContextDto { EntityType = type, EntityId = id },
            $"تگ «{entityTag.Tag.Title}» حذف شد.");
    }
}
