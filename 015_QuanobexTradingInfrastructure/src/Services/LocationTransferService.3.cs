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

public class LocationTransferService : ILocationTransferService
{
    private readonly TradingDbContext _dbContext;
    private readonly ITradingSettingsService _tradingSettingsService;
    private readonly IAppNotificationService _appNotificationService;
    /// <summary>
    /// Static, so every instance of the service in this process shares one semaphore per transfer
    /// id. Calls for the same transfer run one at a time, while different ids do not block each
    /// other.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _transferLocks = new();

    public async Task<PagedResultDto<LocationSourceGroupDto>> GetLocationSourcesAsync(LocationSourceGroupFilterDto filter, CancellationToken ct = default)
    {
        var query = _dbContext.LocationSourceGroups.AsNoTracking()
            .Include(x => x.ShipperSource)
            .AsQueryable();

        // A LocationId of zero or less applies no location filter.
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

        return new PagedResultDto<LocationSourceGroupDto>
        {
            Data = results,
            TotalCount = allIds.Count,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task AssignSourceToLocationAsync(AssignLocationSourceDto input, CancellationToken ct = default)
    {
        // A location and source pair can be linked only once, and a repeat throws.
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

    public async Task RemoveSourceFromLocationAsync(int id, CancellationToken ct = default)
    {
        var i = await _dbContext.LocationSourceGroups.FindAsync(new object[] { id });
        // An unknown id is a no-op and does not throw.
        if (i != null)
        {
            _dbContext.LocationSourceGroups.Remove(i);
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    public async Task UpdateFinalizedTransferAsync(int id, UpdateFinalizedTransferDto input, CancellationToken ct = default)
    {        using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
        try
                {
            var transfer = await _dbContext.LocationTransfers
                .Include(t => t.Items)
                .ThenInclude(i => i.CargoItem)
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // Only transfers in Ready status may be edited. A missing id gets the same error.
            if (transfer == null || transfer.Status != LocationTransferStatus.Ready)
                throw new Exception("فقط حواله‌های دریافت شده (دریافتی) قابل ویرایش هستند.");

            // Identify deleted items
            var dtoItemIds = input.Items.Select(i => i.Id).ToList();
            
            // Any live item whose Id is absent from the input is soft-deleted, and rows already
            // deleted are left as they are. An empty Items list marks every live item deleted.
            var toDelete = transfer.Items.Where(i => !i.IsDeleted && !dtoItemIds.Contains(i.Id)).ToList();

            // Update marks the loaded transfer graph as modified, so every change below is written
            // by the single SaveChangesAsync.
            _dbContext.LocationTransfers.Update(transfer); // Ensure EF tracks changes

            foreach (var item in toDelete)
            {
                item.IsDeleted = true;
                item.DeletedAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime;
            }

            // Identify new items (Id == 0)
            var newItems = input.Items.Where(i => i.Id == 0).ToList();
            if (newItems.Any())
            {
                var newCargoItemIds = newItems.Where(i => i.CargoItemId.HasValue).Select(i => i.CargoItemId!.Value).ToList();
                var cargoItemsForNew = await _dbContext.CargoItems
                    .Where(c => newCargoItemIds.Contains(c.Id))
                    .ToListAsync(ct);

                foreach (var dto in newItems)
                {
                    CargoItem? cargoItem = null;
                    if (dto.CargoItemId.HasValue)
                    {
                        cargoItem = cargoItemsForNew.FirstOrDefault(c => c.Id == dto.CargoItemId.Value);
                        // A new row that names a CargoItemId with no matching CargoItem is skipped
                        // without an error. A row with no CargoItemId is added with no cargo item.
                        if (cargoItem == null) continue;
                    }

                    var newItem = new LocationTransferItem
                    {
                        LocationTransfer = transfer,
                        CargoItem = cargoItem,
                        InventorySourceId = dto.InventorySourceId,
                        ExecutionType = dto.ExecuteAt > Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime ? TransferExecutionType.Timed : TransferExecutionType.Manual,
                        ExecuteAt = dto.ExecuteAt,
                        IsDeleted = false
                    };
                    _dbContext.LocationTransferItems.Add(newItem);
                }
            }

            // Update existing items
            var existingItems = transfer.Items.Where(i => !i.IsDeleted).ToList();
            // Rows with Id 0 were already handled above as additions, so only existing rows are
            // updated here.
            foreach (var dto in input.Items.Where(i => i.Id != 0))
            {
                var item = existingItems.FirstOrDefault(i => i.Id == dto.Id);
                // Ids that are not among the live items are ignored, including items soft-deleted
                // just above.
                if (item == null) continue;
                
                if (dto.CargoItemId.HasValue)
                {
                    var cargoItem = await _dbContext.CargoItems.FindAsync(new object[] { dto.CargoItemId.Value }, ct);
                    // The cargo item changes only when the new id exists and differs from the
                    // current one. An unknown id keeps the current cargo item.
                    if (cargoItem != null && item.CargoItemId != dto.CargoItemId.Value)
                    {
                        item.CargoItem = cargoItem;
                    }
                }

                item.InventorySourceId = dto.InventorySourceId;
                item.ExecutionType = dto.ExecuteAt > Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime ? TransferExecutionType.Timed : TransferExecutionType.Manual;
                item.ExecuteAt = dto.ExecuteAt;
            }

            await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                // The notification is sent only after the commit, so listeners that reload see the
                // saved state.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferFinalized");

            } catch
            {
                await transaction.RollbackAsync(ct);
                throw;
            }
    }
    public async Task RevertToDraftAsync(int id, CancellationToken ct = default)
    {
        // Uses the same key space as AddItemsToDraftAsync, so a revert and an item add on one
        // transfer never overlap in this process.
        var _lock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await _lock.WaitAsync(ct);
        try
        {
            var transfer = await _dbContext.LocationTransfers
                .Include(t => t.Items).ThenInclude(i => i.CargoItem)
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // Only in-transit transfers (Status == InTransit) can be reverted to draft
            if (transfer == null || transfer.Status != LocationTransferStatus.InTransit)
                throw new Exception("فقط حواله‌های در حال ارسال (دریافت نشده) قابل بازگشت به پیش‌نویس هستند.");

            var settings = await _tradingSettingsService.GetLocationTransferSettingsAsync(ct);
            transfer.Status = LocationTransferStatus.Draft;
            // The draft gets a fresh expiry counted from now. For example,
            // TemporaryListValidityHours = 24 at 10:00 gives 10:00 the next day.
            transfer.ExpireAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours);

            await _dbContext.SaveChangesAsync(ct);

            await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferReverted");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task IncrementDraftPrintCountAsync(int id, CancellationToken ct = default)
    {
        var transfer = await _dbContext.LocationTransfers.FindAsync(new object[] { id });
        // A missing transfer is ignored. Otherwise each call adds exactly one to the count.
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

    public async Task AddItemsToDraftAsync(int id, List<TransferDraftItemDto> newItems, CancellationToken ct = default)
    {
        var transferLock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await transferLock.WaitAsync(ct);
        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
            try
            {
                var transfer = await _dbContext.LocationTransfers
                    .Include(t => t.Items.Where(i => !i.IsDeleted))
                        .ThenInclude(i => i.CargoItem)
                    .FirstOrDefaultAsync(t => t.Id == id, ct);
                // Items can be added only while the transfer is a Draft, for example after
                // RevertToDraftAsync.
                if (transfer == null || transfer.Status != LocationTransferStatus.Draft)
                    throw new Exception("فقط حواله‌های پیش‌نویس قابل تکمیل هستند.");

                // Distinct keeps each cargo id once in the lookup query when several rows share a
                // cargo item.
                var itemIds = newItems.Select(i => i.CargoItemId).Distinct().ToList();
                var cargoItems = await _dbContext.CargoItems
                    .Where(c => itemIds.Contains(c.Id))
                    .ToListAsync(ct);

                foreach (var dto in newItems)
                {
                    // No row is skipped here. An id with no matching CargoItem leaves CargoItem
                    // null on the new item.
                    var cargoItem = cargoItems.FirstOrDefault(c => c.Id == dto.CargoItemId);

                    var newItem = new LocationTransferItem
                    {
                        LocationTransfer = transfer,
                        CargoItem = cargoItem,
                        ExecutionType = dto.ExecuteAt > Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime ? TransferExecutionType.Timed : TransferExecutionType.Manual,
                        ExecuteAt = dto.ExecuteAt,
                        Weight = dto.ConfirmedGross,
                        Tare = dto.ConfirmedTare,
                        Net = dto.ConfirmedNet,
                        QuantityUnitId = dto.QuantityUnitId,
                        Quantity = dto.Quantity,
                        Price = dto.Price,
                        Tax = dto.Tax,
                        CustomsDuty = dto.CustomsDuty,
                        InventorySourceId = dto.InventorySourceId
                    };

                    transfer.Items.Add(newItem);
                }

                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferDraftItemsAdded");
            }
            catch
            {
                await transaction.RollbackAsync(ct);
                throw;
            }
        }
        finally
        {
            transferLock.Release();
        }
    }
}
