/*
 * Undoes finalized cargo dispatches in one of two ways: cancelling one for good, which returns
 * each item's requested quantity and weight to its cargo item, or sending one back to draft with a
 * fresh expiry. Both methods serialize work on a dispatch id through a shared semaphore map, load
 * the dispatch with its items, cargo items, receptions and manifests, and refuse one that is not
 * Finalized or that touches a settled item or manifest. When the dispatch has a positive
 * LegacyBarId, both queue a Bar delete record and clear the legacy keys before saving, then
 * broadcast a notification.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoDispatchService : ICargoDispatchService
    {
        /// <summary>
        /// Static, so every instance of the service in the process shares one semaphore per
        /// dispatch id; both methods use this map, so a cancel and a revert of the same id cannot
        /// overlap.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _dispatchLocks = new();

        public async Task CancelFinalizedAsync(int id, CancellationToken ct = default)
        {
            var _lock = _dispatchLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            // The wait sits outside the try, so a cancelled wait throws without reaching the
            // finally and releasing a slot it never took.
            await _lock.WaitAsync(ct);
            try
            {
                // The transaction wraps the save below, and the catch rolls it back if saving or
                // committing fails.
                using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
                _logger.LogInformation("درخواست لغو بارنامه نهایی شده با شناسه {DispatchId}", id);

                var dispatch = await _dbContext.CargoDispatches
                    .Include(d => d.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(c => c.CargoReception)
                                .ThenInclude(r => r.Manifest)
                    .FirstOrDefaultAsync(d => d.Id == id, ct);

                if (dispatch == null) throw new Exception("حواله یافت نشد.");
                if (dispatch.Status != CargoDispatchStatus.Finalized)
                    throw new Exception("فقط حواله‌های نهایی شده از این طریق قابل لغو هستند.");
                // A missing cargo item, reception or manifest counts as not settled because the
                // null-coalescing falls back to false.
                if (dispatch.Items.Any(i => (i.CargoItem?.IsSettledInLegacy ?? false) || (i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy ?? false)))
                    throw new Exception("به دلیل بسته شدن صافیِ حداقل یکی از بارهای این حواله، امکان لغو آن وجود ندارد.");

                var itemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
                // Runs on all item ids before any inventory is changed.
                await LockCargoItemsAsync(itemIds, ct);

                foreach (var item in dispatch.Items)
                {
                    // Each cargo item is queried again by id rather than read from the loaded
                    // navigation, and a missing row is skipped without error.
                    var cargoItem = await _dbContext.CargoItems
                        .Include(c => c.CargoReception)
                        .ThenInclude(r => r.Manifest)
                        .FirstOrDefaultAsync(c => c.Id == item.CargoItemId, ct);

                    if (cargoItem != null)
                    {
                        // Stock rises by exactly what the dispatch item requested, for example 10
                        // units and 500 weight, and then the manifest re-evaluates its own status.
                        cargoItem.IncreaseInventory(item.RequestedQuantity, item.RequestedWeight);
                        if (cargoItem.CargoReception?.Manifest != null)
                        {
                            cargoItem.CargoReception.Manifest.ReEvaluateStatus();
                        }
                    }
                }

                dispatch.Status = CargoDispatchStatus.Canceled;

                // A null LegacyBarId compares as false, so null, zero or negative values skip the
                // queue; a value of 42 queues a Bar delete for 42 and then clears the keys on the
                // dispatch and its items.
                if (dispatch.LegacyBarId > 0)
                {
                    _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue { EntityType = "Bar", LegacyId = dispatch.LegacyBarId.Value });
                    dispatch.LegacyBarId = null;
                    foreach (var item in dispatch.Items)
                    {
                        item.LegacyKharidId = null;
                        item.LegacyMizanId = null;
                    }
                }

                try
                {
                    await _dbContext.SaveChangesAsync(ct);
                    await transaction.CommitAsync(ct);

                    // The notification and success log run only after the commit.
                    await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchFinalizedCanceled");
                    _logger.LogInformation("بارنامه نهایی شده {DispatchId} با موفقیت لغو شد.", id);
                }
                catch
                {
                    await transaction.RollbackAsync(ct);
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task RevertToDraftAsync(int id, CancellationToken ct = default)
        {
            var _lock = _dispatchLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            // This uses the same lock map as cancellation, so operations on one dispatch run one
            // at a time.
            await _lock.WaitAsync(ct);
            try
            {
                _logger.LogInformation("درخواست بازگردانی بارنامه به حالت پیش‌نویس برای شناسه {DispatchId}", id);

                var dispatch = await _dbContext.CargoDispatches
                    .Include(d => d.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(c => c.CargoReception)
                                .ThenInclude(r => r.Manifest)
                    .FirstOrDefaultAsync(d => d.Id == id, ct);

                if (dispatch == null) throw new Exception("حواله یافت نشد.");
                if (dispatch.Status != CargoDispatchStatus.Finalized)
                    throw new Exception("فقط حواله‌های نهایی شده قابل بازگشت به پیش‌نویس هستند.");
                // Items are loaded with their cargo items, receptions and manifests, so the
                // settlement check sees both the item and the manifest status.
                if (dispatch.Items.Any(i => (i.CargoItem?.IsSettledInLegacy ?? false) || (i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy ?? false)))
                    throw new Exception("به دلیل بسته شدن صافیِ حداقل یکی از بارهای این حواله، امکان بازگردانی آن به پیش‌نویس وجود ندارد.");

                // Unlike cancellation, no inventory is returned here; only the legacy link is
                // removed and the dispatch is reopened.
                if (dispatch.LegacyBarId > 0)
                {
                    _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue { EntityType = "Bar", LegacyId = dispatch.LegacyBarId.Value });

                    // جداسازی سربرگ از بارنامه با نال کردن کلیدهای خارجی
                    dispatch.LegacyBarId = null;
                    foreach (var item in dispatch.Items)
                    {
                        item.LegacyKharidId = null;
                        item.LegacyMizanId = null;
                    }
                }

                var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);

                // تمدید زمان انقضا
                dispatch.ExpireAt = TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours);
                dispatch.Status = CargoDispatchStatus.Draft;
                // Marks the dispatch as not synced, whatever its earlier sync state was.
                dispatch.IsSyncedToLegacy = false;

                // One save with no explicit transaction persists the queued delete, the cleared
                // keys and the new status together.
                await _dbContext.SaveChangesAsync(ct);

                await _appNotificationService.SendToAllAsync("LookupDataChanged", "CargoDispatchReverted");
                _logger.LogInformation("بارنامه {DispatchId} با موفقیت به پیش‌نویس بازگشت و زمان انقضای آن تمدید شد.", id);
            }
            finally
            {
                // Runs whether the method succeeds or throws, so later callers waiting on this id
                // can go on.
                _lock.Release();
            }
        }
    }
}
