/*
 * Edits a dispatch that is already finalized, serializing edits per dispatch id with a semaphore
 * and doing all work inside one database transaction. It loads the dispatch with its items, cargo
 * items, manifests and shipper data, then refuses the edit if the dispatch is not finalized or any
 * item or its manifest is settled in legacy. For each submitted item it applies the difference
 * between the new actual amounts and the old requested amounts to the cargo item's inventory, then
 * overwrites the requested values. It then sets the driver and vehicle, updates the freight
 * fields, saves, commits and broadcasts notifications.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoDispatchService : ICargoDispatchService
    {
        public async Task UpdateFinalizedDispatchAsync(int id, UpdateFinalizedDispatchDto input, CancellationToken ct = default)
        {
            // Names are normalized first, so the temporary driver lookup by FullName further down
            // compares against the normalized form.
            input.TempDriverName = input.TempDriverName?.ToPersianString();
            input.FreightDescription = input.FreightDescription?.ToPersianString();

            // The dictionary holds one semaphore per dispatch id across calls, and GetOrAdd
            // creates it on first use. The wait sits outside the try, so the finally only releases
            // a semaphore that was actually acquired; a cancelled wait throws without releasing.
            var sem = _dispatchLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await sem.WaitAsync(ct);

            try
            {
                // Any exception thrown before the commit disposes this transaction uncommitted,
                // which rolls it back in EF Core.
                using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

                _logger.LogInformation("شروع ویرایش جامع بارنامه نهایی {DispatchId}", id);

                // Split query runs each include path as its own SQL statement rather than one wide
                // join, and the whole graph ends up tracked in the context.
                var dispatch = await _dbContext.CargoDispatches
                    .Include(d => d.Customer).ThenInclude(c => c.Person)
                    .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.Product)
                    .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                    .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source).ThenInclude(s => s.Shipper).ThenInclude(sh => sh.Person)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(d => d.Id == id, ct);

                // These checks throw inside the try, so the semaphore is still released and the
                // transaction is discarded.
                if (dispatch == null) throw new Exception("حواله ارسال بار یافت نشد.");
                if (dispatch.Status != CargoDispatchStatus.Finalized) throw new Exception("این قابلیت فقط برای بارنامه‌های نهایی شده مجاز است.");

                // A missing cargo item or manifest counts as not settled because of the
                // null-coalescing to false.
                if (dispatch.Items.Any(i => (i.CargoItem?.IsSettledInLegacy ?? false) || (i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy ?? false)))
                    throw new Exception("به دلیل بسته شدن صافیِ حداقل یکی از بارهای این حواله، امکان ویرایش آن وجود ندارد.");

                var settings = await _settingsService.GetSystemSettingsAsync(ct);
                // Precision is capped at two places: with a setting of 3, a weight of 12.345
                // rounds to 12.34 (Math.Round uses banker's rounding).
                var actualDecimalPlaces = Math.Min(settings.WeightDecimalPlaces, 2);

                var itemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
                // The items are locked before any stock is read or changed.
                await LockCargoItemsAsync(itemIds, ct);

                // Falls back to allowing negative inventory when the setting is absent.
                var allowNegative = await _baseSettingService.GetValueAsync("SalesInvoice.AllowNegativeInventory", defaultValue: true, ct);

                // Restore Balances
                foreach (var dtoItem in input.Items)
                {
                    // Input rows with no matching dispatch item are skipped silently, and dispatch
                    // items missing from the input stay as they were.
                    var dispatchItem = dispatch.Items.FirstOrDefault(i => i.Id == dtoItem.DispatchItemId);
                    if (dispatchItem != null)
                    {
                        // A null actual amount is treated as 0. If the requested quantity was 10
                        // and the actual is 12, diffQ is 2; if the actual is 8, diffQ is -2.
                        var roundedWeight = Math.Round(dtoItem.ActualWeight ?? 0m, actualDecimalPlaces);
                        var actualQuantity = dtoItem.ActualQuantity ?? 0m;
                        var diffQ = actualQuantity - dispatchItem.RequestedQuantity;
                        var diffW = Math.Round(roundedWeight - dispatchItem.RequestedWeight, actualDecimalPlaces);
                        // A non-null product flag overrides the global setting.
                        bool itemAllowNeg = dispatchItem.CargoItem.Product.AllowNegativeInventory ?? allowNegative;

                        if (!itemAllowNeg)
                        {
                            // Weight-controlled items with a positive weight are checked by
                            // weight, all others by quantity. Only increases are checked: with
                            // RemainWeight 5 and diffW 7 the edit is refused.
                            bool isInsufficient = (dispatchItem.CargoItem.ControlMethod == InventoryControlMethod.Weight && dispatchItem.CargoItem.Weight > 0) 
                                ? (diffW > 0 && dispatchItem.CargoItem.RemainWeight < diffW)
                                : (dispatchItem.CargoItem.Quantity > 0 && diffQ > 0 && dispatchItem.CargoItem.RemainQuantity < diffQ);

                            if (isInsufficient)
                            {
                                // The message label uses the source title, then the temporary
                                // shipper name, then a fixed fallback. An optional title follows,
                                // and then the manifest cargo date or creation date.
                                string sName = dispatchItem.CargoItem.CargoReception?.Source?.Title ?? dispatchItem.CargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                                string pName = string.IsNullOrWhiteSpace(dispatchItem.CargoItem.Title) ? "" : $" - {dispatchItem.CargoItem.Title}";
                                var date = (dispatchItem.CargoItem.CargoReception?.Manifest?.CargoDate ?? dispatchItem.CargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString("/") ?? "";
                                string itemDisplayName = $"{sName}{pName} ({date})";
                                throw new Exception($"موجودی کافی برای افزایش مقادیر کالا ({itemDisplayName}) وجود ندارد.");
                            }
                        }

                        // The state is captured before the change, so only an open-to-closed
                        // transition triggers the base-value step.
                        bool wasClosed = dispatchItem.CargoItem.IsClosed;

                        // The differences are passed with their sign, so an edit that lowers
                        // amounts passes negative values.
                        dispatchItem.CargoItem.DecreaseInventory(diffQ, diffW, itemAllowNeg);
                        
                        if (!wasClosed && dispatchItem.CargoItem.IsClosed)
                        {
                            // Cargo settings are fetched only when an item closes during this
                            // loop.
                            var cargoSettings = await _settingsService.GetCargoReceptionSettingsAsync(ct);
                            // The manifest is flagged for legacy resync only when
                            // FinalizeBaseValues reports a change.
                            if (cargoSettings.AutoFixBaseValuesOnClose && dispatchItem.CargoItem.FinalizeBaseValues(false))
                            {
                                if (dispatchItem.CargoItem.CargoReception?.Manifest != null) dispatchItem.CargoItem.CargoReception.Manifest.IsSyncedToLegacy = false;
                            }
                        }
                        
                        // The manifest status is re-evaluated for every edited item, whether or
                        // not it closed.
                        dispatchItem.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

                        // Update Request
                        dispatchItem.RequestedQuantity = actualQuantity;
                        // The requested values are replaced only after the differences were taken
                        // against the old ones, so a later edit diffs against these new values.
                        dispatchItem.RequestedWeight = roundedWeight;
                        // The pallet number is always overwritten, even with null, unlike the
                        // tracking log below, which changes only when non-empty.
                        dispatchItem.PalletNumber = dtoItem.PalletNumber;

                        if (!string.IsNullOrEmpty(dtoItem.TrackingLog)) dispatchItem.TrackingLog = dtoItem.TrackingLog;
                    }
                }

                // Update Driver/Vehicle
                if (input.DriverId.GetValueOrDefault() > 0)
                {
                    // Registered driver path. When no plate is given, the vehicle id comes
                    // straight from the input.
                    dispatch.DriverId = input.DriverId;
                    if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
                    {
                        // With a plate, the driver's first default vehicle is reused and its plate
                        // overwritten; if there is none, a new vehicle is linked to the driver. If
                        // the driver is not found, the vehicle is left unchanged.
                        var driver = await _dbContext.Drivers.Include(d => d.DefaultVehicles).FirstOrDefaultAsync(d => d.Id == input.DriverId, ct);
                        if (driver != null)
                        {
                            var existing = driver.DefaultVehicles.FirstOrDefault();
                            if (existing != null)
                            {
                                existing.PlateNumber = input.VehiclePlate;
                                if (input.VehicleTypeId.GetValueOrDefault() > 0) existing.VehicleTypeId = input.VehicleTypeId;
                                dispatch.VehicleId = existing.Id;
                            }
                            else
                            {
                                var newVehicle = new Vehicle { PlateNumber = input.VehiclePlate, VehicleTypeId = input.VehicleTypeId.GetValueOrDefault() > 0 ? input.VehicleTypeId : null, DefaultDriverId = driver.Id };
                                _dbContext.Vehicles.Add(newVehicle);
                                driver.DefaultVehicles.Add(newVehicle);
                                dispatch.Vehicle = newVehicle;
                            }
                        }
                    }
                    else dispatch.VehicleId = input.VehicleId;
                }
                else if (input.IsTempDriver && !string.IsNullOrWhiteSpace(input.TempDriverName))
                {
                    // The search includes soft-deleted persons and matches the exact normalized
                    // full name.
                    var existingPerson = await _dbContext.Persons.IgnoreQueryFilters().Include(p => p.DriverRole).FirstOrDefaultAsync(p => p.FullName == input.TempDriverName, ct);
                    if (existingPerson != null)
                    {
                        // A soft-deleted person, and below a soft-deleted driver role, is restored
                        // rather than duplicated.
                        if (existingPerson.IsDeleted) existingPerson.IsDeleted = false;
                        var driverRole = existingPerson.DriverRole ?? await _dbContext.Drivers.IgnoreQueryFilters().FirstOrDefaultAsync(d => d.PersonId == existingPerson.Id, ct);
                        if (driverRole != null)
                        {
                            if (driverRole.IsDeleted) driverRole.IsDeleted = false;
                            driverRole.IsOutgoing = true;
                        }
                        else
                        {
                            // A person without a driver role gets an outgoing-only one.
                            driverRole = new Driver { PersonId = existingPerson.Id, IsIncoming = false, IsOutgoing = true };
                            _dbContext.Drivers.Add(driverRole);
                        }
                        existingPerson.IsSyncedToLegacy = false;
                        dispatch.Driver = driverRole;
                    }
                    else
                    {
                        // Only the person is added explicitly; the new driver is picked up through
                        // the tracked dispatch's navigation.
                        var p = new Person { FullName = input.TempDriverName, IsSyncedToLegacy = false };
                        var d = new Driver { Person = p, IsIncoming = false, IsOutgoing = true };
                        _dbContext.Persons.Add(p);
                        dispatch.Driver = d;
                    }

                    if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
                    {
                        // The temporary-driver path always creates a new vehicle when a plate is
                        // given; with no plate the vehicle is unchanged.
                        var v = new Vehicle { PlateNumber = input.VehiclePlate, DefaultDriver = dispatch.Driver };
                        _dbContext.Vehicles.Add(v);
                        dispatch.Vehicle = v;
                    }
                }
                else throw new Exception("راننده مشخص نشده است.");

                // Loads the vehicle entity when only its id was set.
                if (dispatch.Vehicle == null && dispatch.VehicleId > 0)
                    dispatch.Vehicle = await _dbContext.Vehicles.FindAsync(dispatch.VehicleId);

                // Null URLs become an empty list. Freight is rounded to a whole amount, so 1500.6
                // becomes 1501.
                dispatch.WaybillUrls = input.WaybillUrls ?? new List<string>();
                dispatch.FreightAmount = Math.Round(input.FreightAmount ?? 0m, 0);
                dispatch.FreightDescription = input.FreightDescription;
                dispatch.IsSyncedToLegacy = false;

                try 
                {
                    // Save runs before commit, and notifications go out only after a successful
                    // commit.
                    await _dbContext.SaveChangesAsync(ct);
                    await transaction.CommitAsync(ct);
                    
                    _logger.LogInformation("تغییرات بارنامه {DispatchId} ذخیره شد.", id);
                    
                    await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchFinalizedUpdated");
                    // A temporary driver may have created person, driver or vehicle records, so
                    // lookup data is announced as changed.
                    if (input.IsTempDriver) await _appNotificationService.SendToAllAsync("LookupDataChanged", "CargoDispatch");
                }
                catch (Exception ex)
                {
                    // Rolls back explicitly and rethrows. Failures before this inner try rely on
                    // disposal of the transaction instead.
                    await transaction.RollbackAsync(ct);
                    _logger.LogError(ex, "خطا در ثبت ویرایش بارنامه نهایی {DispatchId}", id);
                    throw;
                }
            }
            finally
            {
                // The semaphore is released here, but it is never removed from the dictionary.
                sem.Release();
            }
        }
    }
}
