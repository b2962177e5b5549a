/*
 * Builds one page of the action-history timeline from the stored log entries. Each filter field
 * that is set adds one more condition to the query, so unset fields add nothing and an empty
 * filter matches every entry. The full filtered count is read before paging. The page is then
 * mapped to timeline rows, with the action type given as its enum name.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Application.DTOs;

namespace Quanobex.Chat.Infrastructure.Services;

public class EntityHistoryReportService(ChatDbContext db) : IEntityHistoryReportService
{
    public async Task<PagedResultDto<HistoryTimelineDto>> GetHistoryTimelineAsync(HistoryReportFilterDto filter)
    {
        // Conditions are chained onto one query and only run in the database at CountAsync and
        // ToListAsync; each added Where is combined with AND.
        var query = db.EntityActionLogs.AsQueryable();
        if (!string.IsNullOrWhiteSpace(filter.EntityType)) query = query.Where(l => l.EntityType == filter.EntityType);
        if (!string.IsNullOrWhiteSpace(filter.EntityId)) query = query.Where(l => l.EntityId == filter.EntityId);
        if (!string.IsNullOrWhiteSpace(filter.LegacyId)) query = query.Where(l => l.LegacyId == filter.LegacyId);
        // Title and tag title match any entry whose value contains the filter text; once the
        // filter is set, entries with no value never match.
        if (!string.IsNullOrWhiteSpace(filter.Title)) query = query.Where(l => l.Title != null && l.Title.Contains(filter.Title));
        // Both ends of each date range are inclusive, and either end may be set alone to give an
        // open range.
        if (filter.ActionFromDate.HasValue) query = query.Where(l => l.CreatedAt >= filter.ActionFromDate.Value);
        if (filter.ActionToDate.HasValue) query = query.Where(l => l.CreatedAt <= filter.ActionToDate.Value);
        // These follow-up bounds compare against the follow-up date stored on the log entry
        // itself, not against the follow-up row.
        if (filter.FollowUpFromDate.HasValue) query = query.Where(l => l.FollowUpDate >= filter.FollowUpFromDate.Value);
        if (filter.FollowUpToDate.HasValue) query = query.Where(l => l.FollowUpDate <= filter.FollowUpToDate.Value);
        if (!string.IsNullOrWhiteSpace(filter.TagTitle)) query = query.Where(l => l.TagTitle != null && l.TagTitle.Contains(filter.TagTitle));
        if (filter.ActionTypes is { Count: > 0 })
        {
            // Action names are parsed ignoring case, and names that match no ActionType are
            // dropped; for example ["tagadded", "bogus"] becomes [TagAdded]. If none parse, the
            // list is empty and the Contains condition matches no entry at all.
            var types = filter.ActionTypes.Select(t => Enum.TryParse<ActionType>(t, true, out var a) ? a : (ActionType?)null)
                .Where(a => a.HasValue).Select(a => a!.Value).ToList();
            query = query.Where(l => types.Contains(l.ActionType));
        }
        if (!string.IsNullOrWhiteSpace(filter.ActorUserId)) query = query.Where(l => l.ActorUserId == filter.ActorUserId);

        // The count covers all filtered entries, not just this page, so the caller can work out
        // the number of pages.
        var total = await query.CountAsync();
        // Newest first, with Id breaking ties between entries of equal time so that pages stay
        // stable. Page is 1-based: Page 3 with PageSize 20 skips 40 entries and takes 20.
        var logs = await query.OrderByDescending(l => l.CreatedAt).ThenByDescending(l => l.Id)
            .Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToListAsync();

        return new PagedResultDto<HistoryTimelineDto>
        {
            Data = logs.Select(l => new HistoryTimelineDto
            {
                Id = l.Id,
                EntityType = l.EntityType,
                EntityId = l.EntityId,
                LegacyId = l.LegacyId,
                Title = l.Title,
                ActionType = l.ActionType.ToString(),
                ActionDate = l.CreatedAt,
                ActorUserId = l.ActorUserId,
                ActorDisplayName = l.ActorDisplayName,
                TagTitle = l.TagTitle,
                FollowUpDate = l.FollowUpDate,
                Description = l.Description
            }).ToList(),
            TotalCount = total,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }
}
