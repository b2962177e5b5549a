/*
 * Manages which shipper sources are attached to a location, returns them page by page, and handles
 * small state changes on location transfers: moving a sent transfer back to draft and counting
 * draft and final prints. Every method works through the shared _dbContext and saves its own
 * changes. The revert path takes a per-transfer semaphore from _transferLocks, so it runs one at a
 * time with any other code that locks the same transfer id, and it notifies clients only after its
 * save succeeds.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Application.Interfaces;
using System.Collections.Concurrent;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LocationTransferService : ILocationTransferService
{

    /// <summary>
    /// Filters are optional: a LocationId of zero or less, a null GroupId, or a blank Term means
    /// that filter is not applied.
    /// </summary>
    public async Task<PagedResultDto<LocationSourceGroupDto>> GetLocationSourcesAsync(LocationSourceGroupFilterDto filter, CancellationToken ct = default)
    {
        // Filtering is done in the database, but paging is done on the list of matching ids in
        // memory, because the total count comes from the length of that list.
        var query = _dbContext.LocationSourceGroups.AsNoTracking()
            .Include(x => x.ShipperSource)
            .AsQueryable();

        if (filter.LocationId > 0) query = query.Where(x => x.LocationId == filter.LocationId);
        if (filter.GroupId.HasValue) query = query.Where(x => x.GroupId == filter.GroupId.Value);
        if (!string.IsNullOrWhiteSpace(filter.Term))
            query = query.Where(x => x.ShipperSource.Title.Contains(filter.Term));

        // دریافت ID های تمام رکوردها برای محاسبه کل تعداد
        var allIds = await query.Select(x => x.Id).ToListAsync(ct);

        // صفحه‌بندی در حافظه
        var pagedIds = allIds.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        // دریافت رکوردهای صفحه فعلی
        var pagedItems = await _dbContext.LocationSourceGroups.AsNoTracking()
            .Include(x => x.ShipperSource)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(ct);

        // حفظ ترتیب نتایج صفحه
        var results = pagedIds.Join(pagedItems,
            id => id,
            r => r.Id,
            (id, r) => new LocationSourceGroupDto
            {
                Id = r.Id,
                LocationId = r.LocationId,
                ShipperSourceId = r.ShipperSourceId,
                SourceName = r.ShipperSource.Title,
                LegacyId = r.ShipperSource.LegacyPersonId ?? 0,
                GroupId = r.GroupId
            }).ToList();

        // For example, 45 matching ids with Page 3 and PageSize 20 skip 40 ids and return the last
        // 5, with TotalCount 45.
        return new PagedResultDto<LocationSourceGroupDto>
        {
            Data = results,
            TotalCount = allIds.Count,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    /// <summary>
    /// A location and shipper source pair may be linked only once; a second request throws before
    /// anything is added.
    /// </summary>
    public async Task AssignSourceToLocationAsync(AssignLocationSourceDto input, CancellationToken ct = default)
    {
        if (await _dbContext.LocationSourceGroups.AnyAsync(x => x.LocationId == input.LocationId && x.ShipperSourceId == input.ShipperSourceId, ct))
            throw new Exception("این منبع قبلاً به این مکان متصل شده است.");

        _dbContext.LocationSourceGroups.Add(new LocationSourceGroup
        {
            LocationId = input.LocationId,
            ShipperSourceId = input.ShipperSourceId,
            GroupId = input.GroupId
        });
        await _dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An unknown id does nothing and does not throw.
    /// </summary>
    public async Task RemoveSourceFromLocationAsync(int id, CancellationToken ct = default)
    {
        var i = await _dbContext.LocationSourceGroups.FindAsync(new object[] { id });
        if (i != null)
        {
            _dbContext.LocationSourceGroups.Remove(i);
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    public async Task RevertToDraftAsync(int id, CancellationToken ct = default)
    {
        // There is one semaphore per transfer id, created on first use and kept in the shared
        // dictionary. Callers working on the same transfer wait here in turn.
        var _lock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await _lock.WaitAsync(ct);
        try
        {
            var transfer = await _dbContext.LocationTransfers
                .Include(t => t.Items).ThenInclude(i => i.CargoItem)
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // Only in-transit transfers (Status == InTransit) can be reverted to draft
            if (transfer == null || transfer.Status != LocationTransferStatus.Sent)
                throw new Exception("فقط حواله‌های در حال ارسال (دریافت نشده) قابل بازگشت به پیش‌نویس هستند.");

            // The new expiry is the current Tehran time plus the configured validity hours. For
            // example, 24 hours gives a draft that expires one day after the revert.
            var settings = await _tradingSettingsService.GetLocationTransferSettingsAsync(ct);
            transfer.Status = LocationTransferStatus.Draft;
            transfer.ExpireAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours);

            await _dbContext.SaveChangesAsync(ct);

            // This is sent only after the save succeeds, so clients are not told about a revert
            // that failed.
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferReverted");
        }
        finally
        {
            // The release sits in finally, so a thrown status check or save error still frees the
            // lock for the next caller.
            _lock.Release();
        }
    }

    /// <summary>
    /// A missing transfer is ignored. The counter is increased without the per-transfer lock.
    /// </summary>
    public async Task IncrementDraftPrintCountAsync(int id, CancellationToken ct = default)
    {
        var transfer = await _dbContext.LocationTransfers.FindAsync(new object[] { id });
        if (transfer != null)
        {
            transfer.DraftPrintCount++;
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    public async Task IncrementFinalPrintCountAsync(int id, CancellationToken ct = default)
    {
        var transfer = await _dbContext.LocationTransfers.FindAsync(new object[] { id });
        if (transfer != null)
        {
            transfer.FinalPrintCount++;
            await _dbContext.SaveChangesAsync(ct);
        }
    }

}
