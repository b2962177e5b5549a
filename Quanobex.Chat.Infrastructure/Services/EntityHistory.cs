using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// History entries written by the tag and follow-up services.
/// </summary>
internal static class EntityHistory
{
    public static EntityActionLog Entry(ICurrentUserService currentUser, string entityType, string entityId,
        ActionType actionType, string? legacyId, string? title, string? tagTitle = null) => new()
    {
        EntityType = entityType,
        EntityId = entityId,
        ActionType = actionType,
        LegacyId = legacyId,
        Title = title,
        TagTitle = tagTitle,
        ActorUserId = currentUser.UserId,
        ActorDisplayName = currentUser.DisplayName
    };

    /// <summary>
    /// The record's latest entry, whose legacy id and title a removal carries on.
    /// </summary>
    public static Task<EntityActionLog?> LastAsync(ChatDbContext db, string entityType, string entityId) =>
        db.EntityActionLogs.Where(l => l.EntityType == entityType && l.EntityId == entityId)
            .OrderByDescending(l => l.Id).FirstOrDefaultAsync();
}
