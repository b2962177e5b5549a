/*
 * Edits a location transfer that is still in Sent status, serializing edits per transfer id with a
 * semaphore from _transferLocks and running everything inside one database transaction. It loads
 * the transfer with its items, their cargo items, products, receptions, manifests and sources,
 * then rewrites driver, note and vehicle. For each submitted item it charges only the difference
 * between the new and previously sent amounts against the cargo item's stock. Negative stock is
 * refused unless allowed. Changes are saved and committed before a notification is sent; failures
 * roll back and rethrow, and the semaphore is released in the finally block.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Collections.Concurrent;
using System.Threading;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LocationTransferService : ILocationTransferService
{
    public async Task UpdateFinalizedTransferAsync(int id, UpdateFinalizedTransferDto input, CancellationToken ct = default)
    {
        // The note is normalized before the lock is taken; a null note stays null and clears the
        // stored note.
        input.Note = input.Note?.ToPersianString();

        // This serializes edits of the same transfer id only within this process; other processes
        // are not coordinated by this semaphore.
        var transferLock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await transferLock.WaitAsync(ct);
        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

            var transfer = await _dbContext.LocationTransfers
                .Include(t => t.Items) // Load old items for diff calculation
                    .ThenInclude(i => i.CargoItem)
                        .ThenInclude(c => c.Product) // Use for negative inventory check
                .Include(t => t.Items)
                    .ThenInclude(i => i.CargoItem)
                        .ThenInclude(ci => ci.CargoReception)
                            .ThenInclude(cr => cr.Manifest)
                                .ThenInclude(m => m.Receptions)
                                    .ThenInclude(r => r.Items)
                .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
                .AsSplitQuery()
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // A missing transfer and a non-Sent transfer throw the same exception, before anything
            // is modified.
            if (transfer == null || transfer.Status != LocationTransferStatus.Sent)
                throw new Exception("فقط حواله‌های در حال ارسال (دریافت نشده) قابل ویرایش هستند.");

            // Update master info
            transfer.DriverId = input.DriverId;
            transfer.Note = input.Note;

            // A non-blank plate overwrites the plate of the driver's first default vehicle, or
            // creates a vehicle if the driver has none; if the driver is not found, the vehicle
            // stays unchanged.
            if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
            {
                // آپدیت یا ایجاد پلاک در کارت خودروهای راننده
                var driver = await _dbContext.Drivers
                    .Include(d => d.DefaultVehicles)
                    .FirstOrDefaultAsync(d => d.Id == input.DriverId, ct);

                if (driver != null)
                {
                    var vehicle = driver.DefaultVehicles.FirstOrDefault();
                    if (vehicle != null)
                    {
                        vehicle.PlateNumber = input.VehiclePlate;
                        transfer.VehicleId = vehicle.Id;
                    }
                    else
                    {
                        var newVehicle = new Vehicle
                        {
                            PlateNumber = input.VehiclePlate,
                            DefaultDriverId = driver.Id
                        };
                        _dbContext.Vehicles.Add(newVehicle);
                        // The new vehicle has no Id until SaveChanges, so it is linked through the
                        // navigation property.
                        transfer.Vehicle = newVehicle;
                    }
                }
            }
            else
            {
                // Without a plate the vehicle comes straight from the input and may be cleared if
                // VehicleId is null.
                transfer.VehicleId = input.VehicleId;
            }

            // Lock all target CargoItems to prevent race conditions
            var cargoItemIds = transfer.Items.Select(i => i.CargoItemId).ToList();
            await LockCargoItemsAsync(cargoItemIds, ct);

            // A product's own AllowNegativeInventory setting overrides this global value, which is
            // read with a default of true.
            var allowNegativeGlobal = await _settingService.GetValueAsync<bool>(
                "SalesInvoice.AllowNegativeInventory", true, ct);

            // Update items and reconcile inventory diff
            foreach (var dto in input.Items)
            {
                // Input items with unknown or deleted ids are skipped, and stored items missing
                // from the input keep their values.
                var existingItem = transfer.Items
                    .FirstOrDefault(i => i.Id == dto.Id && !i.IsDeleted);

                if (existingItem != null)
                {
                    // A null actual value counts as 0, so omitting it sets the sent amount to
                    // zero.
                    var newQty = dto.ActualQuantity ?? 0;
                    var newWeight = dto.ActualWeight ?? 0;

                    // Diff = NewLoaded - OldLoaded
                    var diffQty = newQty - existingItem.SentQuantity;
                    // Example: sent 10, new 14 gives diff 4 (more consumed); new 6 gives -4, which
                    // is passed to DecreaseInventory unchanged.
                    var diffWeight = newWeight - existingItem.SentWeight;

                    // Check if we are consuming more (Positive diff)
                    var allowNegative = existingItem.CargoItem.Product.AllowNegativeInventory ?? allowNegativeGlobal;
                    var isExceeded = false;

                    // Weight is checked only for weight-controlled items with Weight > 0,
                    // otherwise quantity if Quantity > 0. Example: RemainWeight 3 with diffWeight
                    // 5 exceeds. If neither applies, nothing is exceeded.
                    if (existingItem.CargoItem.ControlMethod == InventoryControlMethod.Weight && existingItem.CargoItem.Weight > 0)
                    {
                        // Weight Control
                        isExceeded = diffWeight > 0 && existingItem.CargoItem.RemainWeight < diffWeight;
                    }
                    else if (existingItem.CargoItem.Quantity > 0)
                    {
                        // Quantity Control
                        isExceeded = diffQty > 0 && existingItem.CargoItem.RemainQuantity < diffQty;
                    }

                    if (!allowNegative && isExceeded)
                    {
                         // The source falls back from the source title to the temporary shipper
                         // name, then to a fixed text.
                         var source = existingItem.CargoItem.CargoReception?.Source?.Title ?? existingItem.CargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                         var itemTitle = string.IsNullOrWhiteSpace(existingItem.CargoItem.Title) ? "" : $" - {existingItem.CargoItem.Title}";
                         var dateStr = (existingItem.CargoItem.CargoReception?.Manifest?.CargoDate ?? existingItem.CargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString() ?? "";
                         var exceedInfo = $"{source}{itemTitle} ({dateStr})";
                         throw new Exception($"موجودی کافی برای افزایش مقدار ارسال کالا ({exceedInfo}) وجود ندارد.");
                    }

                    // Use DecreaseInventory with diff
                    existingItem.CargoItem.DecreaseInventory(diffQty, diffWeight, allowNegative);

                    // The manifest's status is recomputed after its stock changed.
                    existingItem.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

                    // Storing the new amounts makes the next edit diff against them.
                    existingItem.SentQuantity = newQty;
                    existingItem.SentWeight = newWeight;
                }
            }

            try
            {
                await _dbContext.SaveChangesAsync(ct);

                await transaction.CommitAsync(ct); // Release DB locks before notifying

                // Notify other admins to refresh inventory view
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferFinalizedUpdated");
            }
            catch (Exception)
            {
                // The rollback runs before rethrow, so no partial item changes persist.
                await transaction.RollbackAsync(ct);
                throw;
            }
        }
        finally
        {
            // Release happens only after the lock was acquired, since a cancelled WaitAsync never
            // enters the try.
            transferLock.Release();
        }
    }
}
