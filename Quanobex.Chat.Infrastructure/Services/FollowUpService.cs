/*
 * Sets or clears the follow-up date of a record identified by entity type and id, keeping one
 * follow-up row per record that is updated in place. Each change writes the follow-up row and a
 * history entry in one save. Only after that save does it post a notice into the record's context
 * chat, so a failed save leaves no chat message.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

public class FollowUpService(
    ChatDbContext db,
    ICurrentUserService currentUser,
    IContextChatService contextChat) : IFollowUpService
{
    public async Task SetFollowUpAsync(SetFollowUpDto dto)
    {
        // The date is parsed before anything is touched; text that doesn't parse throws
        // ArgumentException and nothing is saved.
        var date = dto.FollowUpDate.ParseToDateTime() ?? throw new ArgumentException("تاریخ پیگیری نامعتبر است.");
        // An existing follow-up for the record is overwritten rather than duplicated; only a
        // missing one is added.
        var followUp = await db.EntityFollowUps.FirstOrDefaultAsync(f => f.EntityType == dto.EntityType && f.EntityId == dto.EntityId);
        if (followUp == null)
        {
            followUp = new EntityFollowUp { EntityType = dto.EntityType, EntityId = dto.EntityId };
            db.EntityFollowUps.Add(followUp);
        }
        followUp.FollowUpDate = date;
        followUp.Description = dto.Description;

        // The history entry copies the new date and description, so the timeline can show them
        // even after the follow-up row changes or is removed.
        var entry = EntityHistory.Entry(currentUser, dto.EntityType, dto.EntityId, ActionType.FollowUpAdded, dto.LegacyId, dto.Title);
        entry.FollowUpDate = date;
        entry.Description = dto.Description;
        db.EntityActionLogs.Add(entry);
        await db.SaveChangesAsync();

        // Trim drops the trailing space the template leaves when the description is empty.
        await contextChat.AddUserActionMessageAsync(new EntityContextDto { EntityType = dto.EntityType, EntityId = dto.EntityId },
            $"تاریخ پیگیری {date.ToPersianDateString()} ثبت شد. {dto.Description}".Trim());
    }

    public async Task ClearFollowUpAsync(string type, string id)
    {
        var followUp = await db.EntityFollowUps.FirstOrDefaultAsync(f => f.EntityType == type && f.EntityId == id);
        // Clearing a record that has no follow-up does nothing: no history entry and no message.
        if (followUp == null) return;

        // Callers pass only type and id, so the legacy id and title are taken from the record's
        // latest saved history entry, or left null when it has none.
        var last = await EntityHistory.LastAsync(db, type, id);
        db.EntityFollowUps.Remove(followUp);
        var entry = EntityHistory.Entry(currentUser, type, id, ActionType.FollowUpRemoved, last?.LegacyId, last?.Title);
        // The removed date is still readable from the tracked entity after Remove, and is recorded
        // on the entry and in the chat notice.
        entry.FollowUpDate = followUp.FollowUpDate;
        db.EntityActionLogs.Add(entry);
        await db.SaveChangesAsync();

        await contextChat.AddUserActionMessageAsync(new EntityContextDto { EntityType = type, EntityId = id },
            $"تاریخ پیگیری {followUp.FollowUpDate.ToPersianDateString()} حذف شد.");
    }
}
