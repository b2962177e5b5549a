/*
 * Finalizes a draft location transfer by marking it sent, recording its driver, vehicle and note,
 * and charging each item's sent amount against the stock of the cargo item behind it. Calls for
 * the same transfer id wait on a shared per-id semaphore, and all changes are saved in one
 * database transaction. Only the difference between the new and the previously recorded sent
 * amounts is taken from stock, so the stored sent values are the baseline for the next
 * calculation. A notification goes out only after the commit succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LocationTransferService : ILocationTransferService
{
    public async Task FinalizeTransferAsync(int id, FinalizeTransferDto input, CancellationToken ct = default)
    {
        input.Note = input.Note?.ToPersianString();

        // One semaphore per transfer id, created on first use, makes concurrent finalizations of
        // the same transfer in this process run one after another; entries are never removed here.
        var semaphore = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(ct);

        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

            // Split query keeps the several collection includes from being joined into one wide
            // row set.
            var transfer = await _dbContext.LocationTransfers
                .Include(t => t.Items)
                    .ThenInclude(i => i.CargoItem)
                        .ThenInclude(c => c.Product)
                .Include(t => t.Items)
                    .ThenInclude(i => i.CargoItem)
                        .ThenInclude(ci => ci.CargoReception)
                            .ThenInclude(cr => cr.Manifest)
                                .ThenInclude(m => m.Receptions)
                                    .ThenInclude(r => r.Items)
                .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
                .AsSplitQuery()
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // Status becomes Sent below, so a repeat call for the same id fails here.
            if (transfer == null || transfer.Status != LocationTransferStatus.Draft)
                throw new Exception("سند نامعتبر است.");

            transfer.DriverId = input.DriverId;
            transfer.Note = input.Note;
            transfer.Status = LocationTransferStatus.Sent;
            // An existing finalization time is kept, so only the first finalization stamps it.
            transfer.FinalizedAt = transfer.FinalizedAt ?? TrueAppTime.TehranTime;

            // Vehicle Logic within Transaction
            if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
            {
                // With a plate given, the driver's first default vehicle takes the plate, or a new
                // vehicle is created for that driver; if no driver matches, VehicleId stays
                // unchanged.
                var driver = await _dbContext.Drivers
                    .Include(d => d.DefaultVehicles)
                    .FirstOrDefaultAsync(d => d.Id == input.DriverId, ct);

                if (driver is not null)
                {
                    var vehicle = driver.DefaultVehicles.FirstOrDefault();
                    if (vehicle is not null)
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
                        // Assigning the navigation lets the foreign key be filled once the new
                        // vehicle gets its key on save.
                        transfer.Vehicle = newVehicle;
                    }
                }
            }
            else
            {
                // Without a plate, the given VehicleId is used as is, even if null.
                transfer.VehicleId = input.VehicleId;
            }

            var itemIds = transfer.Items.Select(i => i.CargoItemId).ToList();
            // Runs inside the transaction and before any stock check below.
            await LockCargoItemsAsync(itemIds, ct);

            // true is passed as the fallback value; a product's own setting overrides it per item.
            var allowNeg = await _settingService.GetValueAsync("SalesInvoice.AllowNegativeInventory", true, ct);

            foreach (var dto in input.Items)
            {
                var item = transfer.Items.FirstOrDefault(i => i.Id == dto.Id);
                // Input rows that are not on this transfer are ignored; transfer items missing
                // from the input keep their sent values.
                if (item == null) continue;

                // A missing actual value counts as zero, so the whole previously sent amount goes
                // back to stock.
                decimal newSentQty = dto.ActualQuantity ?? 0;
                decimal newSentWeight = dto.ActualWeight ?? 0;

                // Example: sent 10, new 14 gives delta 4, which needs at least 4 remaining; new 6
                // gives delta -4, which is never insufficient and returns 4.
                decimal deltaQty = newSentQty - item.SentQuantity;
                decimal deltaWeight = newSentWeight - item.SentWeight;

                bool itemAllowNeg = item.CargoItem.Product.AllowNegativeInventory ?? allowNeg;
                bool insufficient = false;

                // Weight is checked only for weight-controlled items that have a weight; otherwise
                // quantity is checked when positive; with neither, no check happens.
                if (item.CargoItem.ControlMethod == InventoryControlMethod.Weight
                    && item.CargoItem.Weight > 0)
                {
                    insufficient = deltaWeight > 0 && item.CargoItem.RemainWeight < deltaWeight;
                }
                else if (item.CargoItem.Quantity > 0)
                {
                    insufficient = deltaQty > 0 && item.CargoItem.RemainQuantity < deltaQty;
                }

                if (!itemAllowNeg && insufficient)
                {
                    var shipperName = item.CargoItem.CargoReception?.Source?.Title
                                      ?? item.CargoItem.CargoReception?.TemporaryShipperName
                                      ?? "نامشخص";
                    var cargoDetail = string.IsNullOrWhiteSpace(item.CargoItem.Title)
                                        ? ""
                                        : $" - {item.CargoItem.Title}";
                    var cargoDate = (item.CargoItem.CargoReception?.Manifest?.CargoDate
                                     ?? item.CargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString("/") ?? "";
                    var displayName = $"{shipperName}{cargoDetail} ({cargoDate})";

                    throw new Exception(
                        $"موجودی کافی برای افزایش مقدار ارسال کالا ({displayName}) وجود ندارد.");
                }

                // Captured first so only a change from open to closed triggers base-value
                // finalization.
                bool wasClosed = item.CargoItem.IsClosed;

                item.CargoItem.DecreaseInventory(deltaQty, deltaWeight, allowNegativeInventory: itemAllowNeg);

                if (!wasClosed && item.CargoItem.IsClosed)
                {
                    var settings = await _tradingSettingsService.GetCargoReceptionSettingsAsync(ct);
                    // The manifest is flagged unsynced only when FinalizeBaseValues reports true.
                    if (settings.AutoFixBaseValuesOnClose && item.CargoItem.FinalizeBaseValues(isManualClose: false))
                    {
                        if (item.CargoItem.CargoReception?.Manifest != null)
                            item.CargoItem.CargoReception.Manifest.IsSyncedToLegacy = false;
                    }
                }

                item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

                // Stored after the stock change so a later call computes its delta from these
                // values.
                item.SentQuantity = newSentQty;
                item.SentWeight = newSentWeight;
            }

            try
            {
                // Save comes before commit; the notification runs only after both succeed.
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferFinalized");
            }
            catch (Exception)
            {
                await transaction.RollbackAsync(ct);
                throw;
            }
        }
        finally
        {
            // Released in finally so failures and cancellations do not leave the transfer's
            // semaphore held.
            semaphore.Release();
        }
    }
}
