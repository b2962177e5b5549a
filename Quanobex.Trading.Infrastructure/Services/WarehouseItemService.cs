/*
 * Provides list, read, create, update and delete operations for warehouse items over
 * TradingDbContext. Listing filters, sorts and pages the items, and any stored Unknown status is
 * reported as InWarehouse. Create and update apply the same status rule when saving. Each
 * successful save or delete then broadcasts a "LookupDataChanged" notice tagged "WarehouseItems"
 * to all clients.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Core.Entities;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// سرویس کالاهای انبار مشترک بین خرید و فروش.
/// </summary>
public class WarehouseItemService : IWarehouseItemService
{
    /// <summary>
    /// All queries and saves in this class go through this one context, so entities fetched by
    /// FindAsync are tracked and saved by the later SaveChangesAsync.
    /// </summary>
    private readonly TradingDbContext _dbContext;
    /// <summary>
    /// Used only after a successful save, to tell clients that the warehouse item lookup has
    /// changed.
    /// </summary>
    private readonly IAppNotificationService _appNotificationService;

    public WarehouseItemService(TradingDbContext dbContext, IAppNotificationService appNotificationService)
    {
        _dbContext = dbContext;
        _appNotificationService = appNotificationService;
    }

    public async Task<PagedResultDto<WarehouseItemDto>> GetPagedListAsync(WarehouseItemFilterDto filter, CancellationToken ct = default)
    {
        var query = _dbContext.WarehouseItems
            .AsNoTracking()
            .Include(x => x.DefaultSource)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            // A single term is matched against either Title or UnitName, so an item matches if
            // either field contains it.
            query = query.Where(x => x.Title.Contains(filter.Term) || x.UnitName.Contains(filter.Term));
        }

        if (filter.IsActive.HasValue)
        {
            query = query.Where(x => x.IsActive == filter.IsActive.Value);
        }

        if (filter.LegacyId.HasValue)
        {
            query = query.Where(x => x.LegacyId == filter.LegacyId.Value);
        }

        if (filter.DefaultSourceId.HasValue)
        {
            query = query.Where(x => x.DefaultSourceId == filter.DefaultSourceId.Value);
        }

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The key is lower-cased, so "Title" and "TITLE" both sort by title. Any unrecognised
            // key falls back to Id, like an empty key.
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(x => x.LegacyId) : query.OrderBy(x => x.LegacyId),
                "title" => filter.SortDescending ? query.OrderByDescending(x => x.Title) : query.OrderBy(x => x.Title),
                _ => filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id)
            };
        }
        else
        {
            query = filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id);
        }

        // Every matching id is loaded in sort order so that paging and the total count both come
        // from this one list.
        var allIds = await query.Select(x => x.Id).ToListAsync(ct);

        // Paging is done in memory. For example, Page 3 with PageSize 20 skips 40 ids and takes
        // ids 41 to 60.
        var pagedIds = allIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // This query filters only by id, so it returns the page's rows in no set order.
        var pagedData = await _dbContext.WarehouseItems
            .Include(x => x.DefaultSource)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(ct);

        // Joining from pagedIds keeps the ids' sort order, because the join keeps the order of its
        // outer sequence. An id with no loaded row is dropped.
        var resultList = pagedIds.Join(pagedData,
            id => id,
            r => r.Id,
            (_, r) => new WarehouseItemDto
            {
                Id = r.Id,
                LegacyId = r.LegacyId,
                Title = r.Title,
                UnitName = r.UnitName,
                IsActive = r.IsActive,
                DefaultSourceId = r.DefaultSourceId,
                DefaultSourceName = r.DefaultSource?.Title,
                Status = (int)(r.Status == Quanobex.Trading.Core.Enums.WarehouseItemStatus.Unknown ? Quanobex.Trading.Core.Enums.WarehouseItemStatus.InWarehouse : r.Status),
                VendorTitle = r.VendorTitle
            }).ToList();

        return new PagedResultDto<WarehouseItemDto>
        {
            Data = resultList,
            TotalCount = allIds.Count,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }


    public async Task<CreateUpdateWarehouseItemDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var item = await _dbContext.WarehouseItems.FindAsync(new object[] { id }, ct);
        // A missing id throws a plain Exception. UpdateAsync and DeleteAsync instead ignore a
        // missing id.
        if (item is null) throw new Exception("کالا یافت نشد.");
        // The returned DTO carries no Id, since the caller already has it.
        return new CreateUpdateWarehouseItemDto
        {
            LegacyId = item.LegacyId,
            Title = item.Title,
            UnitName = item.UnitName,
            IsActive = item.IsActive,
            DefaultSourceId = item.DefaultSourceId,
            Status = (int)(item.Status == Quanobex.Trading.Core.Enums.WarehouseItemStatus.Unknown ? Quanobex.Trading.Core.Enums.WarehouseItemStatus.InWarehouse : item.Status),
            VendorTitle = item.VendorTitle
        };
    }

    public async Task CreateAsync(CreateUpdateWarehouseItemDto input, CancellationToken ct = default)
    {
        // A value outside the enum, or Unknown itself, is stored as InWarehouse. Unknown status
        // therefore never enters through create or update.
        var status = Enum.IsDefined(typeof(Quanobex.Trading.Core.Enums.WarehouseItemStatus), input.Status) && input.Status != (int)Quanobex.Trading.Core.Enums.WarehouseItemStatus.Unknown
            ? (Quanobex.Trading.Core.Enums.WarehouseItemStatus)input.Status
            : Quanobex.Trading.Core.Enums.WarehouseItemStatus.InWarehouse;

        // UnitName is never stored as null: a missing value becomes an empty string. VendorTitle
        // may remain null.
        _dbContext.WarehouseItems.Add(new WarehouseItem
        {
            LegacyId = input.LegacyId,
            Title = input.Title.ToPersianString(),
            UnitName = input.UnitName?.ToPersianString() ?? string.Empty,
            IsActive = input.IsActive,
            DefaultSourceId = input.DefaultSourceId,
            Status = status,
            VendorTitle = input.VendorTitle?.ToPersianString()
        });
        await _dbContext.SaveChangesAsync(ct);
        // This is sent only after SaveChangesAsync succeeds. If the save throws, no notice goes
        // out.
        await _appNotificationService.SendToAllAsync("LookupDataChanged", "WarehouseItems");
    }

    public async Task UpdateAsync(int id, CreateUpdateWarehouseItemDto input, CancellationToken ct = default)
    {
        // Uses the same status rule as CreateAsync.
        var status = Enum.IsDefined(typeof(Quanobex.Trading.Core.Enums.WarehouseItemStatus), input.Status) && input.Status != (int)Quanobex.Trading.Core.Enums.WarehouseItemStatus.Unknown
            ? (Quanobex.Trading.Core.Enums.WarehouseItemStatus)input.Status
            : Quanobex.Trading.Core.Enums.WarehouseItemStatus.InWarehouse;

        var item = await _dbContext.WarehouseItems.FindAsync(new object[] { id }, ct);
        // An unknown id returns without error, and no save or notification happens.
        if (item is null) return;

        item.LegacyId = input.LegacyId;
        item.Title = input.Title.ToPersianString();
        item.UnitName = input.UnitName?.ToPersianString() ?? string.Empty;
        item.IsActive = input.IsActive;
        item.DefaultSourceId = input.DefaultSourceId;
        item.Status = status;
        item.VendorTitle = input.VendorTitle?.ToPersianString();

        await _dbContext.SaveChangesAsync(ct);
        await _appNotificationService.SendToAllAsync("LookupDataChanged", "WarehouseItems");
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // An item referenced by any issue or inbound line cannot be deleted. The ||
        // short-circuits, so the inbound table is queried only when no issue line uses the item.
        var used = await _dbContext.WarehouseIssueItems.AnyAsync(x => x.WarehouseItemId == id, ct)
                   || await _dbContext.WarehouseInboundItems.AnyAsync(x => x.WarehouseItemId == id, ct);

        if (used)
        {
            throw new Exception("این کالا در اسناد انبار استفاده شده و قابل حذف نیست.");
        }

        var item = await _dbContext.WarehouseItems.FindAsync(new object[] { id }, ct);
        // Deleting an id that does not exist is a silent no-op and sends no notification.
        if (item is not null)
        {
            _dbContext.WarehouseItems.Remove(item);
            await _dbContext.SaveChangesAsync(ct);
            await _appNotificationService.SendToAllAsync("LookupDataChanged", "WarehouseItems");
        }
    }
}
