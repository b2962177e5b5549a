/*
 * Edits an existing cargo manifest in place from the same input shape used to create one,
 * serialized per manifest id through a semaphore held in the shared lock dictionary. After
 * validating input and pre-processing new products, it loads the manifest with its vehicle,
 * receptions, sources, items and payments. It rejects closed or legacy-settled manifests and
 * removes items absent from the input unless stock has been drawn from them. Surviving items are
 * updated and new ones attached, either all under the first reception in aggregated modes or
 * grouped into receptions by shipper and contract type. Payments, status and the legacy-sync flag
 * are then refreshed, all changes are saved in one call, and clients are notified.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Microsoft.EntityFrameworkCore;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Finance;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoReceptionService : ICargoReceptionService
{
    // -------------------------------------------------------------------------
    // از کنترلر پذیرش بار ------ UPDATE
    // -------------------------------------------------------------------------

    public async Task UpdateAsync(int id, CreateCargoReceptionDto input, CancellationToken cancellationToken = default)
    {
        // دریافت یا ایجاد قفل اختصاصی برای این شماره سردفتر (بدون حذف اضافی)
        var _lock = _manifestLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        // The wait sits outside the try so that a cancelled wait, which never acquired the
        // semaphore, does not reach the finally block and release a slot it does not hold.
        await _lock.WaitAsync(cancellationToken);

        try
        {
            _logger.LogInformation("شروع ویرایش پذیرش بار با شناسه {ManifestId}", id);
            // Validation and new-product pre-processing run before the manifest is loaded, so bad
            // input fails without touching tracked entities.
            ValidateInput(input);
            await PreProcessNewProductsAsync(input, cancellationToken);
            // Split query avoids one large cartesian join across the two reception branches and
            // payments; every later step works on these tracked entities.
            var manifest = await _dbContext.CargoManifests
                .Include(m => m.Vehicle)
                .Include(m => m.Receptions).ThenInclude(r => r.Source).ThenInclude(s => s.Shipper)
                .Include(m => m.Receptions).ThenInclude(r => r.Items)
                .Include(m => m.Payments)
                .AsSplitQuery()
                .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

            if (manifest == null)
            {
                _logger.LogWarning("ویرایش لغو شد: پذیرش بار (سردفتر) {ManifestId} یافت نشد.", id);
                throw new Exception("سردفتر یافت نشد.");
            }

            // Closed and legacy-settled manifests are refused before any mapping, so nothing on
            // the tracked entity has changed when these exceptions leave.
            if (manifest.IsClosed)
            {
                _logger.LogWarning("ویرایش لغو شد: سردفتر {ManifestId} ثبت نهایی (بسته) شده است.", id);
                throw new Exception("سردفتر ثبت نهایی شده و قابل ویرایش نیست.");
            }

            if (manifest.IsSettledInLegacy)
            {
                throw new Exception("صافی این سردفتر در سیستم حسابداری بسته شده و قابل ویرایش نمی\u200Cباشد.");
            }

            var locationId = manifest.LocationId; // <--- مکان فعال سردفتر
            // The configured weight precision is capped at two places; for example a setting of 3
            // becomes 2, and a weight of 123.456 is then stored as 123.46.
            int wDecimals = await _settingService.GetValueAsync<int>("System.WeightDecimalPlaces", 0, cancellationToken);
            wDecimals = Math.Min(wDecimals, 2);
            // Header fields are mapped first, then driver and vehicle are resolved against the
            // updated manifest.
            MapInputToManifest(input, manifest);
            await HandleDriverAndVehicleAsync(manifest, input, cancellationToken);

            // Editing a draft finalizes it on the spot and stamps the finalization time; manifests
            // already past draft keep their status here and are re-evaluated before saving.
            if (manifest.Status == CargoReceptionStatus.Draft)
            {
                manifest.Status = CargoReceptionStatus.Finalized;
                manifest.FinalizedAt = TrueAppTime.TehranTime; 
            }

            var existingReceptions = manifest.Receptions.ToList();
            var existingItems = existingReceptions.SelectMany(r => r.Items).ToList();

            // Only positive ids refer to stored items; zero or negative ids in the input mean new
            // lines.
            var incomingItemIds = input.Items.Where(i => i.Id > 0).Select(i => i.Id).ToList();
            
            // Any stored item whose id is not sent back is treated as deleted by the user.
            var itemsToRemove = existingItems.Where(i => !incomingItemIds.Contains(i.Id)).ToList();
            if (itemsToRemove.Any())
            {
                // A remaining quantity or weight that differs from the original means stock was
                // already consumed; for example quantity 10 with 7 remaining blocks the whole edit
                // before anything is removed.
                if (itemsToRemove.Any(i => i.Quantity != i.RemainQuantity || i.Weight != i.RemainWeight))
                {
                    _logger.LogWarning("ویرایش لغو شد: کاربر قصد حذف کالایی را دارد که در سیستم مصرف شده است.");
                    throw new Exception("برخی از اقلامی که قصد حذف آن\u200Cها را دارید، دارای گردش هستند و قابل حذف نمی\u200Cباشند.");
                }
                // For removed items that came from the legacy system, a delete request is queued
                // so the legacy record can be removed too.
                foreach (var itemToRemove in itemsToRemove.Where(i => i.LegacyBarnamehId.HasValue).Select(i => i.LegacyBarnamehId!.Value).ToList())
                {
                    _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue
                    {
                        EntityType = "Barnameh",
                        LegacyId = itemToRemove
                    });
                }
                _dbContext.CargoItems.RemoveRange(itemsToRemove);
                foreach (var removedItem in itemsToRemove)
                {
                    // Detaching removed items from their reception's in-memory collection keeps
                    // the later empty-reception check accurate before saving.
                    removedItem.CargoReception?.Items.Remove(removedItem);
                }
            }

            // Packaging titles and product control methods are loaded once and passed to the title
            // and mapping helpers instead of being queried per line.
            var pkgTypes = await _dbContext.PackagingTypes.ToDictionaryAsync(p => p.Id, p => p.Title, cancellationToken);
            var productIds = input.Items.Where(i => i.ProductId.HasValue).Select(i => i.ProductId!.Value).Distinct().ToList();
            var productDict = await _dbContext.Products
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.ControlMethod, cancellationToken);

            // Aggregated and unified-legacy modes keep a single reception whose shipper and
            // contract come from the master fields; a manifest with no receptions yet falls
            // through to the grouped path below.
            if ((input.Mode == ReceptionMode.Aggregated || input.Mode == ReceptionMode.UnifiedLegacy) && existingReceptions.Any())
            {
                var reception = existingReceptions.First();
                var source = await ResolveShipperSourceAsync(
                    input.MasterSourceId, 
                    input.TemporaryMasterShipperName, 
                    input.AutoRegisterMasterShipper, 
                    input.MasterShipperPersonId, 
                    cancellationToken);
                    
                // A resolved source with no key yet leaves SourceId null and relies on the Source
                // navigation so the key is filled in when the change is saved.
                reception.SourceId = source?.Id > 0 ? source.Id : null;
                reception.Source = source;

                // The temporary name is kept only when no shipper source was resolved, so a
                // reception carries either a source or a free-text name.
                reception.TemporaryShipperName = source == null ? input.TemporaryMasterShipperName : null;
                reception.ContractType = input.MasterContractType ?? ContractType.Purchase;

                foreach (var itemDto in input.Items)
                {
                    var finalTitle = ApplyPackagingToTitle(itemDto.Title, itemDto.PackagingTypeId, pkgTypes);
                    if (itemDto.Id > 0)
                    {
                        var existingItem = existingItems.FirstOrDefault(i => i.Id == itemDto.Id);
                        if (existingItem != null)
                        {
                            // An item currently under another reception is moved into the single
                            // master reception, updating both collections and its foreign key.
                            if (existingItem.CargoReceptionId != reception.Id)
                            {
                                var oldReception = manifest.Receptions.FirstOrDefault(r => r.Id == existingItem.CargoReceptionId);
                                oldReception?.Items.Remove(existingItem);
                                if (!reception.Items.Contains(existingItem)) reception.Items.Add(existingItem);
                                existingItem.CargoReceptionId = reception.Id;
                                existingItem.CargoReception = reception;
                            }
                            var allowNegative = await _settingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, cancellationToken);

                            // Quantity and weight changes go through the entity's own capacity
                            // adjustment, which receives the negative-inventory setting; weight is
                            // rounded to the capped precision first.
                            existingItem.AdjustBaseCapacity(itemDto.Quantity ?? 0m, Math.Round(itemDto.Weight ?? 0m, wDecimals), itemDto.IsSystemQuantity, itemDto.IsSystemWeight, allowNegative);
                            
                            existingItem.ProductId = itemDto.ProductId!.Value; 
                            existingItem.ProductName = itemDto.ProductName;
                            existingItem.Title = finalTitle;
                            // Unit price is rounded to whole units, for example 1500.6 becomes
                            // 1501.
                            existingItem.UnitPrice = Math.Round(itemDto.UnitPrice ?? 0m, 0);
                            existingItem.LineTotal = itemDto.LineTotal;
                            existingItem.PackagingTypeId = itemDto.PackagingTypeId;
                            existingItem.PackagingWeight = itemDto.PackagingWeight.HasValue ? Math.Round(itemDto.PackagingWeight.Value, wDecimals) : null;
                            existingItem.TrackingLog = itemDto.TrackingLog;
                        }
                    }
                    else
                    {
                        // New lines are built by the shared mapper with the manifest's location
                        // and added to the master reception.
                        var newItem = MapToCargoItem(itemDto, pkgTypes, wDecimals, locationId, productDict);
                        reception.Items.Add(newItem);
                    }
                }
            }
            else
            {
                // Receptions touched by this input are collected here, both to group new lines and
                // to decide which receptions survive.
                var activeReceptions = new List<CargoReception>();
                foreach (var itemDto in input.Items)
                {
                    var source = await ResolveShipperSourceAsync(itemDto.SourceId, itemDto.TemporaryShipperName, itemDto.AutoRegisterShipper, itemDto.ShipperPersonId, cancellationToken);

                    // Each line resolves its own shipper; the source id, temporary name and
                    // contract type together form the grouping key for new lines.
                    var sourceId = source?.Id > 0 ? source.Id : (int?)null;
                    var tName = source == null ? itemDto.TemporaryShipperName : null;
                    var targetContract = itemDto.ContractType ?? ContractType.Purchase;
                    var finalTitle = ApplyPackagingToTitle(itemDto.Title, itemDto.PackagingTypeId, pkgTypes);

                    CargoReception? reception = null;

                    if (itemDto.Id > 0)
                    {
                        var existingItem = existingItems.FirstOrDefault(i => i.Id == itemDto.Id);
                        if (existingItem != null)
                        {
                            // An existing item stays in its current reception, which is
                            // overwritten with this line's shipper and contract, so later lines of
                            // the same reception determine its final values.
                            reception = manifest.Receptions.FirstOrDefault(r => r.Id == existingItem.CargoReceptionId);
                            if (reception != null)
                            {
                                reception.SourceId = sourceId;
                                reception.Source = source;
                                reception.TemporaryShipperName = tName; 
                                reception.ContractType = targetContract;
                                if (!activeReceptions.Contains(reception)) activeReceptions.Add(reception);
                                var allowNegative = await _settingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, cancellationToken);

                                existingItem.AdjustBaseCapacity(itemDto.Quantity ?? 0m, Math.Round(itemDto.Weight ?? 0m, wDecimals), itemDto.IsSystemQuantity, itemDto.IsSystemWeight, allowNegative);
                                
                                existingItem.ProductId = itemDto.ProductId!.Value; 
                                existingItem.ProductName = itemDto.ProductName;
                                existingItem.Title = finalTitle;
                                existingItem.UnitPrice = Math.Round(itemDto.UnitPrice ?? 0m, 0);
                                existingItem.LineTotal = itemDto.LineTotal;
                                existingItem.PackagingTypeId = itemDto.PackagingTypeId;
                                existingItem.PackagingWeight = itemDto.PackagingWeight.HasValue ? Math.Round(itemDto.PackagingWeight.Value, wDecimals) : null;
                                existingItem.TrackingLog = itemDto.TrackingLog;
                            }
                        }
                    }

                    // Reached for new lines and for ids that no longer match a stored item or
                    // reception; such lines are added as new items.
                    if (reception == null)
                    {
                        // Null and empty temporary names count as equal; for example two new lines
                        // with source 5, no name and Purchase share one reception, while a third
                        // with Sale gets its own.
                        reception = activeReceptions.FirstOrDefault(r => 
                            r.SourceId == sourceId && 
                            (r.TemporaryShipperName ?? string.Empty) == (tName ?? string.Empty) && 
                            r.ContractType == targetContract);

                        if (reception == null)
                        {
                            // A new reception gets either a source or a temporary name, and joins
                            // both the manifest and the active list so following lines with the
                            // same key reuse it.
                            reception = new CargoReception { ContractType = targetContract };
                            
                            if (source != null)
                            {
                                reception.Source = source;
                            }
                            else
                            {
                                reception.TemporaryShipperName = tName;
                            }

                            manifest.Receptions.Add(reception);
                            activeReceptions.Add(reception);
                        }
                        
                        reception.Items.Add(MapToCargoItem(itemDto, pkgTypes, wDecimals, locationId, productDict));
                    }
                }
                // Only receptions that no incoming line used and that hold no items are deleted,
                // such as one whose items were all removed above.
                var toRemove = manifest.Receptions.Where(r => !activeReceptions.Contains(r) && !r.Items.Any()).ToList();
                if (toRemove.Any()) _dbContext.CargoReceptions.RemoveRange(toRemove);
            }

            try
            {
                // Payments are synced with the driver pay date before status is re-evaluated, and
                // the manifest is flagged for another legacy sync.
                await SyncLocalPaymentsAsync(manifest, input.DriverPayDate, cancellationToken);
                manifest.ReEvaluateStatus();
                manifest.IsSyncedToLegacy = false;

                // Every change above, including removals and queued legacy deletions, is persisted
                // in this single save.
                await _dbContext.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("سردفتر {ManifestId} با موفقیت ویرایش و بروزرسانی شد.", id);
                
                // Notifications are sent only after a successful save; lookup data is signalled
                // only when a driver or shipper may have been auto-registered.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoReceptionUpdated");
                
                // ارسال سیگنال تغییر لیست مشتریان به همه کلاینت‌ها
                if (input.AutoRegisterDriver || input.AutoRegisterMasterShipper || input.Items.Any(i => i.AutoRegisterShipper))
                {
                    await _appNotificationService.SendToAllAsync("LookupDataChanged", "CargoReceptionUpdated");
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the manifest id and rethrown unchanged for the
                // caller.
                _logger.LogError(ex, "خطای دیتابیس در زمان ویرایش سردفتر {ManifestId}", id);
                throw;
            }
        }
        finally
        {
            // Released in finally so a thrown validation, state or save error still frees the lock
            // for the next edit of this manifest.
            _lock.Release(); // <--- آزادسازی قفل در انتهای عملیات
        }
    }
}
