/*
 * Manages the lifecycle of cargo manifests and their receptions and items. It toggles a manifest
 * closed or open, counts prints, creates or reuses a driver's time-limited draft, cancels expired
 * drafts, moves one cargo item into another shipper's reception, and reports how long ago a
 * driver's last finalized manifest was. Most changes clear IsSyncedToLegacy on every affected
 * manifest, invoice or dispatch so the records are resynced, and a settled-in-legacy manifest
 * blocks edits. All state goes through the shared `_dbContext`, with each operation committing in
 * a single SaveChangesAsync before any notification is sent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Collections.Concurrent;

namespace Quanobex.Trading.Infrastructure.Services;
public partial class CargoReceptionService : Application.Interfaces.ICargoReceptionService
{
    /// <summary>
    /// Holds one single-slot semaphore per manifest id. The field is static, so every service
    /// instance shares it, and concurrent item moves out of the same source manifest run one after
    /// another.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _manifestLocks = new();

    /// <summary>
    /// Flips the manifest's closed flag and copies it onto every item. Receptions and items are
    /// loaded eagerly because each item's flags and base values are changed here.
    /// </summary>
    public async Task ToggleCloseStatusAsync(int id, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("تغییر وضعیت (بستن/باز کردن) پذیرش بار با شناسه {ManifestId}", id);

        var manifest = await _dbContext.CargoManifests
            .Include(m => m.Receptions)
                .ThenInclude(r => r.Items)
            .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

        if (manifest == null)
        {
            _logger.LogWarning("عملیات تغییر وضعیت لغو شد: سردفتر {ManifestId} یافت نشد.", id);
            throw new Exception("سردفتر یافت نشد.");
        }

        // Settled manifests are rejected before any flag is touched, so nothing partial reaches
        // the save.
        if (manifest.IsSettledInLegacy)
            throw new Exception("صافی این سردفتر در سیستم حسابداری بسته شده و قابل تغییر وضعیت نمی‌باشد.");

        // The new state is the inverse of the current one: an open manifest gives closingNow =
        // true and is closed.
        var closingNow = !manifest.IsClosed;
        manifest.IsClosed = closingNow;

        // The setting defaults to false. Base values are then only auto-fixed on close when it is
        // explicitly enabled.
        var autoFixEnabled = await _settingService.GetValueAsync<bool>("CargoReception.AutoFixBaseValuesOnClose", false, cancellationToken);

        foreach (var reception in manifest.Receptions)
        {
            foreach (var item in reception.Items)
            {
                if (closingNow)
                {
                    item.IsClosed = true;
                    item.IsManuallyClosed = true;
                    // FinalizeBaseValues reports whether it changed the item. Only then does the
                    // manifest need resyncing.
                    if (autoFixEnabled && item.FinalizeBaseValues(isManualClose: true))
                        manifest.IsSyncedToLegacy = false;
                }
                else
                {
                    item.IsClosed = false;
                    item.IsManuallyClosed = false;
                    // On reopening, system-fixed values are reverted whatever the setting is. A
                    // reported change again marks the manifest for resync.
                    if (item.RevertSystemFixedValues())
                        manifest.IsSyncedToLegacy = false;
                }
            }
        }

        // A single save commits the manifest and all item changes. Clients are notified only after
        // it succeeds.
        await _dbContext.SaveChangesAsync(cancellationToken);
        _logger.LogInformation(
            "سردفتر {ManifestId} با موفقیت به حالت {Status} تغییر یافت.",
            id, manifest.IsClosed ? "بسته" : "باز");
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoReceptionStatusToggled");
    }

    public async Task IncrementPrintCountAsync(int id, CancellationToken ct = default)
    {
        // A missing id is silently ignored. Only the save receives the cancellation token.
        var manifest = await _dbContext.CargoManifests.FindAsync(new object[] { id });
        if (manifest != null)
        {
            manifest.PrintCount++;
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Reuses the driver's newest unexpired draft by pushing its expiry forward, otherwise creates
    /// a new itemized draft. Example: with validity 6 and now 10:00, ExpireAt becomes 16:00. A
    /// reused draft does not get input.ShipperSourceIds added.
    /// </summary>
    public async Task<int> CreateDraftAsync(CreateManifestDraftDto input, CancellationToken ct = default)
    {
        var locationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct);
        var validityHours = await _settingService.GetValueAsync<int>("CargoReception.TemporaryListValidityHours", 6, ct);
        // The same clock is used for both the expiry comparison and the new ExpireAt.
        var now = Shared.Kernel.Services.TrueAppTime.TehranTime;

        var existingDraft = await _dbContext.CargoManifests
            .Where(m => m.DriverId == input.DriverId && m.Status == CargoReceptionStatus.Draft && m.ExpireAt > now)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync(ct);

        if (existingDraft != null)
        {
            existingDraft.ExpireAt = now.AddHours(validityHours);
            await _dbContext.SaveChangesAsync(ct);
            return existingDraft.Id;
        }

        var manifestCode = await GenerateManifestCodeAsync(ct);
        var manifest = new CargoManifest
        {
            LocationId = locationId,
            ManifestCode = manifestCode,
            DriverId = input.DriverId,
            Status = CargoReceptionStatus.Draft,
            Mode = ReceptionMode.Itemized,
            ExpireAt = now.AddHours(validityHours)
        };

        // Each listed shipper gets its own consignment reception. A repeated id produces a
        // repeated reception.
        foreach (var shipperId in input.ShipperSourceIds)
        {
            manifest.Receptions.Add(new CargoReception
            {
                SourceId = shipperId,
                ContractType = ContractType.Consignment
            });
        }

        _dbContext.CargoManifests.Add(manifest);
        await _dbContext.SaveChangesAsync(ct);

        return manifest.Id;
    }

    /// <summary>
    /// Uses the same filter and ordering as CreateDraftAsync, so it returns the draft that call
    /// would reuse, or null when there is none.
    /// </summary>
    public async Task<int?> GetActiveDraftIdAsync(int driverId, CancellationToken ct = default)
    {
        var draft = await _dbContext.CargoManifests
            .Where(m => m.DriverId == driverId && m.Status == CargoReceptionStatus.Draft && m.ExpireAt > Shared.Kernel.Services.TrueAppTime.TehranTime)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync(ct);


        return draft?.Id;
    }

    public async Task CancelExpiredDraftsAsync(CancellationToken ct = default)
    {
        // ExpireAt at or before now is the exact complement of the "> now" filter used elsewhere,
        // so every draft is either active or expirable. Drafts are marked Canceled, not deleted.
        var expired = await _dbContext.CargoManifests
            .Where(m => m.Status == CargoReceptionStatus.Draft && m.ExpireAt <= Shared.Kernel.Services.TrueAppTime.TehranTime)
            .ToListAsync(ct);

        // The save and the log happen only when at least one draft expired.
        if (expired.Any())
        {
            foreach (var m in expired)
            {
                m.Status = CargoReceptionStatus.Canceled;
            }
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogInformation("تعداد {Count} پیش‌نویس پذیرش بار منقضی و لغو شد.", expired.Count);
        }
    }

    public async Task MoveItemToShipperAsync(int manifestId, MoveCargoItemDto input, CancellationToken ct = default)
    {
        // The lock is acquired before the try block. A cancelled wait therefore never reaches the
        // Release in finally.
        var _lock = _manifestLocks.GetOrAdd(manifestId, _ => new SemaphoreSlim(1, 1));
        await _lock.WaitAsync(ct);
        try
        {
            var manifest = await _dbContext.CargoManifests
                .Include(m => m.Receptions)
                    .ThenInclude(r => r.Items).AsSplitQuery()
                .FirstOrDefaultAsync(m => m.Id == manifestId, ct);

            if (manifest == null) throw new Exception("سردفتر یافت نشد.");
            if (manifest.IsSettledInLegacy) throw new Exception("سردفتر مبدا صافی خورده است و قابل ویرایش نیست.");

            // The item must belong to one of this manifest's receptions; an id from another
            // manifest is rejected.
            var cargoItem = manifest.Receptions.SelectMany(r => r.Items).FirstOrDefault(i => i.Id == input.CargoItemId);
            if (cargoItem == null) throw new Exception("کالای مورد نظر در این سردفتر یافت نشد.");

            // ایجاد یا دریافت شخص جهت انتقال
            var newSource = await ResolveShipperSourceAsync(input.NewSourceId, input.NewTemporaryShipperName, input.AutoRegisterShipper, input.ShipperPersonId, ct);

            // A shipper is keyed by the pair (SourceId, TemporaryShipperName). A resolved source
            // with a positive Id gives (Id, null). No resolved source gives (null, typed name). A
            // resolved source with Id 0 gives (null, null), and it is linked through the Source
            // navigation instead.
            var newSourceId = newSource?.Id > 0 ? newSource.Id : (int?)null;
            var newTempName = newSource == null ? input.NewTemporaryShipperName : null;

            // 1. تعیین یا ایجاد سردفتر مقصد
            CargoManifest targetManifest = null;

            if (input.TargetManifestId.HasValue && input.TargetManifestId.Value > 0)
            {
                targetManifest = await _dbContext.CargoManifests
                    .Include(m => m.Receptions)
                        .ThenInclude(r => r.Items).AsSplitQuery()
                    .FirstOrDefaultAsync(m => m.Id == input.TargetManifestId.Value, ct);

                if (targetManifest == null) throw new Exception("سردفتر مقصد یافت نشد.");
                if (targetManifest.IsClosed || targetManifest.IsSettledInLegacy)
                    throw new Exception("سردفتر مقصد بسته یا صافی‌خورده است و نمی‌توان کالا را به آن منتقل کرد.");

                // Non-aggregated targets accept any shipper. Aggregated targets accept only a
                // shipper that already has a reception there with the same key.
                var isCompatible = targetManifest.Mode != ReceptionMode.Aggregated ||
                    targetManifest.Receptions.Any(r => r.SourceId == newSourceId && r.TemporaryShipperName == newTempName);

                if (!isCompatible) throw new Exception("سردفتر انتخابی یک سردفتر تجمیعی برای شخص دیگری است.");
            }
            else 
            {
                // Without a target, a new aggregated, already-finalized manifest is created. It
                // copies the source's driver, vehicle and dates. Query filters are ignored so that
                // codes of filtered-out manifests still count when the next daily code is
                // generated.
                var settings = await _tradingSettingsService.GetCargoReceptionSettingsAsync(ct);
                var newManifestCode = await _dbContext.CargoManifests.IgnoreQueryFilters()
                    .Select(x => x.ManifestCode)
                    .GenerateNextDailyCodeAsync(7, settings.CodeDigits, ct);

                targetManifest = new CargoManifest
                {
                    LocationId = manifest.LocationId,
                    ManifestCode = newManifestCode,
                    Mode = ReceptionMode.Aggregated,
                    DriverId = manifest.DriverId,
                    TemporaryDriverName = manifest.TemporaryDriverName,
                    VehicleId = manifest.VehicleId,
                    TemporaryVehiclePlate = manifest.TemporaryVehiclePlate,
                    CargoDate = manifest.CargoDate,
                    CreatedAt = manifest.CreatedAt,
                    Status = CargoReceptionStatus.Finalized,
                    FinalizedAt = manifest.FinalizedAt ?? Shared.Kernel.Services.TrueAppTime.TehranTime,
                    Description = "ایجاد شده بابت جداسازی و انتقال کالا از سردفتر " + manifest.ManifestCode,
                    IsSyncedToLegacy = false
                };

                var newReception = new CargoReception
                {
                    SourceId = newSourceId,
                    Source = newSource,
                    TemporaryShipperName = newTempName,
                    ContractType = cargoItem.CargoReception.ContractType
                };
                // This reception has the new shipper's key, so the lookup below finds it instead
                // of creating a second one.
                targetManifest.Receptions.Add(newReception);

                _dbContext.CargoManifests.Add(targetManifest);
            }

            // Reuses the target's reception for the same shipper key, or adds one that inherits
            // the item's contract type.
            var receptionInTarget = targetManifest.Receptions.FirstOrDefault(r => r.SourceId == newSourceId && r.TemporaryShipperName == newTempName);
            if (receptionInTarget == null)
            {
                receptionInTarget = new CargoReception
                {
                    SourceId = newSourceId,
                    Source = newSource,
                    TemporaryShipperName = newTempName,
                    ContractType = cargoItem.CargoReception.ContractType
                };
                targetManifest.Receptions.Add(receptionInTarget);
            }

            // The item is removed from the old collection, added to the new one and its navigation
            // repointed, so the tracked graph and the foreign key agree on save.
            var originalReception = cargoItem.CargoReception;
            originalReception.Items.Remove(cargoItem);
            receptionInTarget.Items.Add(cargoItem);
            cargoItem.CargoReception = receptionInTarget;
            cargoItem.IsSettledInLegacy = false;

            var trackingList = new List<object>();
            // TrackingLog is treated as a JSON array. Any text after the last ']' is cut off, and
            // if parsing still fails the earlier entries are dropped and a fresh list is started.
            if (!string.IsNullOrWhiteSpace(cargoItem.TrackingLog))
            {
                var cleanLog = cargoItem.TrackingLog;
                var lastBracket = cleanLog.LastIndexOf(']');
                if (lastBracket >= 0) cleanLog = cleanLog.Substring(0, lastBracket + 1);
                try { trackingList = System.Text.Json.JsonSerializer.Deserialize<List<object>>(cleanLog) ?? new(); } catch { }
            }
            
            var now = Shared.Kernel.Services.TrueAppTime.TehranTime;
            // The entry time is "HH:mm" followed by the Persian date with "/" separators. For
            // example, 14:05 gives "14:05 " then the date.
            var logTimeStr = now.ToString("HH:mm") + " " + now.ToPersianDateString("/");
            trackingList.Add(new { Time = logTimeStr, Message = $"انتقال از سردفتر {manifest.ManifestCode}" });
            cargoItem.TrackingLog = System.Text.Json.JsonSerializer.Serialize(trackingList);


            // A reception left with no items is deleted rather than kept empty.
            if (!originalReception.Items.Any()) _dbContext.CargoReceptions.Remove(originalReception);

            // A source manifest with nothing left is canceled. Otherwise it is marked for resync
            // because its contents changed.
            if (!manifest.Receptions.Any() || !manifest.Receptions.SelectMany(r => r.Items).Any())
            {
                manifest.Status = CargoReceptionStatus.Canceled;
            }
            else
            {
                manifest.IsSyncedToLegacy = false;
            }

            if (targetManifest != null) targetManifest.IsSyncedToLegacy = false;

            // بروزرسانی فاکتورهای فروش مرتبط با این کالا
            var relatedInvoices = await _dbContext.SalesInvoiceItems
                .Where(i => i.CargoItemId == cargoItem.Id)
                .Select(i => i.SalesInvoice)
                .Distinct()
                .ToListAsync(ct);

            foreach (var inv in relatedInvoices)
            {
                inv.IsSyncedToLegacy = false;
            }

            // بروزرسانی حواله‌های مرتبط با این کالا
            var relatedDispatches = await _dbContext.CargoDispatchItems
                .Where(i => i.CargoItemId == cargoItem.Id)
                .Select(i => i.CargoDispatch)
                .Distinct()
                .ToListAsync(ct);

            foreach (var dis in relatedDispatches)
            {
                dis.IsSyncedToLegacy = false;
            }

            // Everything commits in one save. The extra lookup notification is sent only when a
            // shipper may have been auto-registered.
            await _dbContext.SaveChangesAsync(ct);
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoMovedToAnotherShipper");
            if (input.AutoRegisterShipper)
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "CargoMovedToAnotherShipper");
        }
        finally
        {
            // The lock is released whether the move succeeded or threw.
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns the hours since the driver's latest finalized manifest, using FinalizedAt and
    /// falling back to CreatedAt, optionally skipping one manifest. Returns null when there is
    /// none. Example: last at 08:00 and now 14:30 gives 6.5.
    /// </summary>
    public async Task<double?> GetDriverLastReceptionHoursAgoAsync(int driverId, int? excludeManifestId = null, CancellationToken ct = default)
    {
        var query = _dbContext.CargoManifests.AsNoTracking()
            .Where(m => m.DriverId == driverId && m.Status == CargoReceptionStatus.Finalized);

        if (excludeManifestId.HasValue)
        {
            query = query.Where(m => m.Id != excludeManifestId.Value);
        }

        var lastManifest = await query.OrderByDescending(m => m.FinalizedAt ?? m.CreatedAt)
            .FirstOrDefaultAsync(ct);

        if (lastManifest == null)
            return null;

        var lastTime = lastManifest.FinalizedAt ?? lastManifest.CreatedAt;
        var now = Shared.Kernel.Services.TrueAppTime.TehranTime;
        return (now - lastTime).TotalHours;
    }
}
