/*
 * Finalizes a cargo dispatch, or saves it back as a draft, inside a per-dispatch semaphore and a
 * single database transaction. The dispatch is loaded with its customer, items, cargo items,
 * receptions, manifests and shippers. It is then checked for existence, for its status and for
 * legacy settlement. Each input row adjusts its cargo item's inventory by the difference between
 * the actual and requested amounts. Driver and vehicle details are resolved and header fields
 * copied. Save and commit happen before notifications and the finalized event, so a failure at
 * that stage is only logged and the commit stands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    /// <summary>
    /// Input rows are matched to dispatch items by DispatchItemId, and dispatch items absent from
    /// input.Items keep their requested amounts. keepAsDraft relaxes the driver and plate
    /// requirements and leaves the status as Draft.
    /// </summary>
    public async Task FinalizeDispatchAsync(int id, FinalizeDispatchDto input, bool keepAsDraft = false, CancellationToken ct = default)
    {
        // Text fields go through ToPersianString before any lookup, so the temp-driver name match
        // against Persons below uses the converted form.
        input.TempDriverName = input.TempDriverName?.ToPersianString();
        input.FreightDescription = input.FreightDescription?.ToPersianString();

        // One semaphore per dispatch id makes concurrent calls for the same dispatch in this
        // process wait their turn. It is released in the finally block whatever happens below.
        var dispatchLock = _dispatchLocks.GetOrAdd(id, _ => new System.Threading.SemaphoreSlim(1, 1));
        await dispatchLock.WaitAsync(ct);
        try
        {
            // Every throw before the commit leaves this transaction uncommitted when the using
            // disposes it, so validation failures write nothing.
            using var dbTransaction = await _dbContext.Database.BeginTransactionAsync(ct);

            // The split query keeps the deep Include chains from multiplying rows in one join. The
            // manifest's receptions and their items are loaded so that ReEvaluateStatus has them
            // later.
            var dispatch = await _dbContext.CargoDispatches
                .Include(d => d.Customer).ThenInclude(c => c.Person)
                .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.Product)
                .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest).ThenInclude(m => m!.Receptions).ThenInclude(r => r.Items)
                .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source).ThenInclude(s => s.Shipper).ThenInclude(sh => sh.Person)
                .AsSplitQuery()
                .FirstOrDefaultAsync(d => d.Id == id, ct);

            if (dispatch == null)
            {
                _logger.LogWarning("عملیات نهایی\u200Cسازی لغو شد: حواله {DispatchId} یافت نشد.", id);
                throw new Exception("حواله ارسال بار یافت نشد.");
            }

            // Only statuses other than Finalized and Canceled get past these two checks, so a
            // finalized dispatch cannot be resaved here, even as a draft.
            if (dispatch.Status == CargoDispatchStatus.Finalized)
            {
                _logger.LogWarning("عملیات نهایی\u200Cسازی لغو شد: حواله {DispatchId} قبلاً نهایی شده است.", id);
                throw new Exception("این حواله قبلاً ثبت نهایی شده است.");
            }
            
            if (dispatch.Status == CargoDispatchStatus.Canceled)
            {
                _logger.LogWarning("عملیات نهایی\u200Cسازی لغو شد: حواله {DispatchId} لغو شده است.", id);
                throw new Exception("حواله لغو شده قابل نهایی\u200Cسازی نیست.");
            }

            // If the cargo item of any single row, or the manifest it came from, is settled in
            // legacy, the whole dispatch is rejected.
            if (dispatch.Items.Any(i => i.CargoItem?.IsSettledInLegacy == true || i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy == true))
            {
                throw new Exception("به دلیل بسته شدن صافیِ حداقل یکی از بارهای این حواله، امکان ویرایش یا نهایی\u200Cسازی آن وجود ندارد.");
            }

            var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);
            // Weight precision is capped at two places. A setting of 3 still gives 2, so an actual
            // weight of 12.345 rounds to 12.34 under Math.Round's default to-even rule.
            int weightDecimals = Math.Min(systemSettings.WeightDecimalPlaces, 2);

            _logger.LogInformation("--- شروع نهایی\u200Cسازی حواله {DispatchId} ---", id);

            // Lock Cargo Items
            var cargoItemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
            // Cargo item rows are locked inside the transaction before their inventory is read and
            // changed below.
            await LockCargoItemsAsync(cargoItemIds, ct);

            // true is passed as the default for the global setting, and a product's own
            // AllowNegativeInventory overrides it per item.
            bool globalAllowNegativeInventory = await _baseSettingService.GetValueAsync("SalesInvoice.AllowNegativeInventory", true, ct);
            
            foreach (var dtoItem in input.Items)
            {
                var entityItem = dispatch.Items.FirstOrDefault(i => i.Id == dtoItem.DispatchItemId);
                if (entityItem == null)
                {
                    _logger.LogWarning("ردیف با شناسه {DispatchItemId} در حواله {DispatchId} یافت نشد.", dtoItem.DispatchItemId, id);
                    throw new Exception("ردیف بار در حواله یافت نشد.");
                }

                decimal newActualWeight = Math.Round(dtoItem.ActualWeight ?? 0, weightDecimals);
                decimal newActualQty = dtoItem.ActualQuantity ?? 0;
                
                // Diffs are measured against the current requested amounts: requested 10 and
                // actual 12 gives diffQty 2, while actual 8 gives -2. Because RequestedQuantity is
                // overwritten at the end of the loop, a repeated DispatchItemId is compared with
                // the value its earlier row set.
                decimal diffQty = newActualQty - entityItem.RequestedQuantity;
                decimal diffWeight = Math.Round(newActualWeight - entityItem.RequestedWeight, weightDecimals);

                bool itemAllowNegative = entityItem.CargoItem.Product.AllowNegativeInventory ?? globalAllowNegativeInventory;
                bool isInsufficient = false;

                // Weight-controlled items with a positive Weight are checked by weight, and other
                // items with a positive Quantity are checked by quantity. Items with neither are
                // never flagged. Only increases count: diffQty 2 with RemainQuantity 1 is
                // insufficient, but a negative diff never is.
                if (entityItem.CargoItem.ControlMethod == InventoryControlMethod.Weight && entityItem.CargoItem.Weight > 0)
                {
                    isInsufficient = diffWeight > 0 && entityItem.CargoItem.RemainWeight < diffWeight;
                }
                else if (entityItem.CargoItem.Quantity > 0)
                {
                    isInsufficient = diffQty > 0 && entityItem.CargoItem.RemainQuantity < diffQty;
                }

                if (!itemAllowNegative && isInsufficient)
                {
                    // Builds a label from the source title, the temporary shipper name or a
                    // fallback, plus the item title and the manifest's cargo date or creation
                    // date.
                    var shipperName = entityItem.CargoItem.CargoReception?.Source?.Title ?? entityItem.CargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                    var itemTitle = string.IsNullOrWhiteSpace(entityItem.CargoItem.Title) ? "" : $" - {entityItem.CargoItem.Title}";
                    var cargoDate = (entityItem.CargoItem.CargoReception?.Manifest?.CargoDate ?? entityItem.CargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString("/") ?? "";
                    var receptionInfo = $"{shipperName}{itemTitle} ({cargoDate})";
                    throw new Exception($"موجودی کافی برای افزایش مقادیر نهایی نسبت به پیش\u200Cنویس وجود ندارد. (کالا: {receptionInfo})");
                }

                // Captured before the change, so the base-value step below runs only when this
                // adjustment moves the item from open to closed.
                bool wasClosed = entityItem.CargoItem.IsClosed;
                // A negative diff is passed as is when the actual amount is below the request.
                entityItem.CargoItem.DecreaseInventory(diffQty, diffWeight, itemAllowNegative);
                
                if (!wasClosed && entityItem.CargoItem.IsClosed)
                {
                    // Loaded again for each item that closes during this call.
                    var receptionSettings = await _settingsService.GetCargoReceptionSettingsAsync(ct);
                    if (receptionSettings.AutoFixBaseValuesOnClose)
                    {
                        // When base values get fixed, the manifest is flagged to sync to legacy
                        // again.
                        if (entityItem.CargoItem.FinalizeBaseValues(isManualClose: false))
                        {
                            if (entityItem.CargoItem.CargoReception?.Manifest != null)
                                entityItem.CargoItem.CargoReception.Manifest.IsSyncedToLegacy = false;
                        }
                    }
                }
                
                // Runs for every row after its inventory change, whether or not the item closed.
                entityItem.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                // The actual values become the stored request, so later calls diff against them.
                entityItem.RequestedQuantity = newActualQty;
                entityItem.RequestedWeight = newActualWeight;
                entityItem.PalletNumber = dtoItem.PalletNumber;
            }

            if (input.VehicleTypeId.HasValue)
            {
                dispatch.VehicleTypeId = input.VehicleTypeId;
            }

            // A positive DriverId takes precedence over the temp-driver path. With a plate, the
            // driver's first default vehicle gets that plate and becomes the dispatch vehicle, or
            // a new default vehicle is created if the driver has none. Without a plate,
            // input.VehicleId is used directly. An unknown DriverId with a plate leaves the
            // vehicle as it was.
            if (input.DriverId > 0)
            {
                dispatch.DriverId = input.DriverId;
                if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
                {
                    var driver = await _dbContext.Drivers
                        .Include(d => d.DefaultVehicles)
                        .FirstOrDefaultAsync(d => d.Id == input.DriverId, ct);

                    if (driver != null)
                    {
                        var defaultVeh = driver.DefaultVehicles.FirstOrDefault();
                        if (defaultVeh != null)
                        {
                            defaultVeh.PlateNumber = input.VehiclePlate;
                            if (input.VehicleTypeId > 0)
                            {
                                defaultVeh.VehicleTypeId = input.VehicleTypeId;
                            }
                            dispatch.VehicleId = defaultVeh.Id;
                        }
                        else
                        {
                            var v = new Vehicle { PlateNumber = input.VehiclePlate, VehicleTypeId = input.VehicleTypeId > 0 ? input.VehicleTypeId : null, DefaultDriverId = driver.Id };
                            _dbContext.Vehicles.Add(v);
                            driver.DefaultVehicles.Add(v);
                            dispatch.Vehicle = v;
                        }
                    }
                }
                else
                {
                    dispatch.VehicleId = input.VehicleId;
                }
            }
            else if (input.IsTempDriver && !string.IsNullOrWhiteSpace(input.TempDriverName))
            {
                // Matches on the exact full name, including soft-deleted persons, who are
                // restored. An existing driver role, also restored, is reused and marked outgoing.
                // Otherwise a new outgoing-only driver is added.
                var existingPerson = await _dbContext.Persons.IgnoreQueryFilters().Include(p => p.DriverRole).FirstOrDefaultAsync(p => p.FullName == input.TempDriverName, ct);
                Driver driver;
                if (existingPerson != null)
                {
                    if (existingPerson.IsDeleted) existingPerson.IsDeleted = false;
                    
                    var existingDriver = existingPerson.DriverRole ?? await _dbContext.Drivers.IgnoreQueryFilters().FirstOrDefaultAsync(d => d.PersonId == existingPerson.Id, ct);
                    if (existingDriver != null)
                    {
                        driver = existingDriver;
                        if (driver.IsDeleted) driver.IsDeleted = false;
                        driver.IsOutgoing = true;
                    }
                    else
                    {
                        driver = new Driver { PersonId = existingPerson.Id, IsIncoming = false, IsOutgoing = true };
                        _dbContext.Drivers.Add(driver);
                    }
                    // Reused persons are marked for legacy sync, and new ones start unsynced.
                    existingPerson.IsSyncedToLegacy = false;
                }
                else
                {
                    var newPerson = new Person { FullName = input.TempDriverName, IsSyncedToLegacy = false };
                    driver = new Driver { Person = newPerson, IsIncoming = false, IsOutgoing = true };
                    _dbContext.Persons.Add(newPerson);
                }
                dispatch.Driver = driver;
                
                // A temp driver with a plate always gets a new Vehicle row, even if the same plate
                // was entered before.
                if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
                {
                    var v = new Vehicle { PlateNumber = input.VehiclePlate, DefaultDriver = driver };
                    _dbContext.Vehicles.Add(v);
                    dispatch.Vehicle = v;
                }
            }
            else
            {
                // A draft may be saved with no driver at all, but finalizing needs one.
                if (!keepAsDraft)
                {
                    _logger.LogWarning("اطلاعات راننده برای نهایی\u200Cسازی حواله {DispatchId} نامعتبر است.", id);
                    throw new Exception("راننده مشخص نشده است.");
                }
            }

            if (!keepAsDraft)
            {
                // Finalizing requires the plate in the input even on the DriverId path, where the
                // vehicle came from VehicleId.
                if (string.IsNullOrWhiteSpace(input.VehiclePlate))
                {
                    throw new Exception("پلاک ماشین مشخص نشده است.");
                }
            }

            // Loads the vehicle entity when only its id was set.
            if (dispatch.Vehicle == null && dispatch.VehicleId > 0)
            {
                dispatch.Vehicle = await _dbContext.Vehicles.FindAsync(dispatch.VehicleId);
            }

            dispatch.WaybillUrls = input.WaybillUrls ?? new List<string>();
            // Freight is rounded to whole units, so 1500.5 becomes 1500 under to-even rounding.
            dispatch.FreightAmount = Math.Round(input.FreightAmount ?? 0, 0);
            dispatch.FreightDescription = input.FreightDescription;
            dispatch.PalletDetailsJson = input.PalletDetailsJson;
            
            if (!keepAsDraft)
            {
                dispatch.Status = CargoDispatchStatus.Finalized;
                // An existing FinalizedAt is kept, so only the first finalization stamps the time.
                dispatch.FinalizedAt = dispatch.FinalizedAt ?? TrueAppTime.TehranTime;
                dispatch.IsSyncedToLegacy = false;
            }
            else
            {
                dispatch.Status = CargoDispatchStatus.Draft;
            }

            // Separates failures after the commit from failures during save or commit, for the two
            // catch blocks below.
            bool committed = false;
            try
            {
                await _dbContext.SaveChangesAsync(ct);
                await dbTransaction.CommitAsync(ct);
                committed = true;

                if (!keepAsDraft)
                {
                    _logger.LogInformation("تغییرات دیتابیس برای نهایی\u200Cسازی حواله {DispatchId} ذخیره شد.", id);
                    // Notifications and the finalized event are sent only after the commit.
                    await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatch");
                    
                    await _eventPublisher.PublishAsync(new CargoDispatchFinalizedEvent { 
                        DispatchId = dispatch.Id, 
                        CustomerId = dispatch.CustomerId 
                    });
                    
                    _logger.LogInformation("--- نهایی\u200Cسازی حواله {DispatchId} با موفقیت پایان یافت ---", id);
                }
                else
                {
                    _logger.LogInformation("تغییرات پیشرفت بارنامه {DispatchId} ذخیره شد.", id);
                    await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftUpdated");
                }

                // Temp-driver calls also announce a lookup change, since a person, driver or
                // vehicle may have been added or restored.
                if (input.IsTempDriver)
                {
                    await _appNotificationService.SendToAllAsync("LookupDataChanged", "CargoDispatch");
                }
            }
            catch (Exception ex) when (committed)
            {
                // After the commit, a failing notification or event publish is only logged, and
                // the caller sees success.
                _logger.LogError(ex, "خطا در ارسال اعلان پس از ذخیره حواله {DispatchId}", id);
            }
            catch (Exception ex)
            {
                // Failures in SaveChangesAsync or CommitAsync roll back and rethrow to the caller.
                await dbTransaction.RollbackAsync(ct);
                _logger.LogError(ex, "خطا در زمان ذخیره نهایی\u200Cسازی حواله {DispatchId} در دیتابیس", id);
                throw;
            }
        }
        finally
        {
            // Released even when validation throws, so later calls for this id are not blocked.
            dispatchLock.Release();
        }
    }
}
