/*
 * Replaces the items of a draft location transfer with a newly requested list. It works under a
 * per-transfer semaphore and one database transaction. The draft's destination, vehicle type and
 * expiry are overwritten. Every old item's sent amounts go back to its cargo item before the new
 * items are checked against remaining stock and deducted. Changes are saved and committed
 * together, then a notification goes out and the id, code and creation date are returned.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.DTOs.Products;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Application.DTOs.Settings;
using System.Collections.Concurrent;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LocationTransferService : ILocationTransferService
{



    public async Task<object> UpdateDraftAsync(int id, CreateTransferDraftDto input, CancellationToken ct = default)
    {
        // Gives each transfer id one SemaphoreSlim(1,1), so concurrent updates of the same draft
        // in this process run one at a time; the finally block releases it even on failure.
        var semaphore = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(ct);
        try
        {
        // Disposing the transaction without a commit undoes it, so exceptions thrown before the
        // inner try leave no saved changes.
        using var transactionLock = await _dbContext.Database.BeginTransactionAsync(ct);

            var transfer = await _dbContext.LocationTransfers
                .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(c => c.Product)
                .Include(t => t.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                .AsSplitQuery()
                .FirstOrDefaultAsync(t => t.Id == id, ct);

            // Only drafts can be edited; a missing id or any other status throws.
            if (transfer == null || transfer.Status != LocationTransferStatus.Draft)
                throw new Exception("پیش‌نویس نامعتبر است.");

            var settings = await _tradingSettingsService.GetLocationTransferSettingsAsync(ct);

            transfer.DestinationLocationId = input.DestinationLocationId;
            transfer.VehicleTypeId = input.VehicleTypeId;
            // Each edit restarts the validity window from the current Tehran time.
            transfer.ExpireAt = TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours);

            var itemIds = input.Items.Select(i => i.CargoItemId).ToList();

            // The locked ids cover both old and requested items, since old ones get stock back and
            // new ones lose it.
            var itemIdsToBlock = transfer.Items.Select(i => i.CargoItemId)
                .Concat(itemIds).ToList();

            await LockCargoItemsAsync(itemIdsToBlock, ct);

            // The items are copied to a list because transfer.Items is cleared below.
            var oldItems = transfer.Items.ToList();
            foreach (var i in oldItems) 
            {
                // Restoring stock first lets a re-requested item count its own previous amount as
                // available: with RemainQuantity 5 and 3 previously sent, it becomes 8, so a
                // request of 8 passes.
                i.CargoItem.IncreaseInventory(i.SentQuantity, i.SentWeight);
                i.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
            }
            _dbContext.LocationTransferItems.RemoveRange(oldItems);
            transfer.Items.Clear();

            var cargoItems = await _dbContext.CargoItems
                .Include(c => c.Product)
                .Include(c => c.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                .Include(c => c.CargoReception).ThenInclude(r => r.Source)
                .AsSplitQuery()
                .Where(i => itemIds.Contains(i.Id)).ToListAsync(ct);

            // This is the fallback, defaulting to true, used when the product's
            // AllowNegativeInventory is null.
            var allowNegative = await _settingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, ct);

            foreach (var dto in input.Items)
            {
                var cargo = cargoItems.FirstOrDefault(i => i.Id == dto.CargoItemId);
                if (cargo == null) throw new Exception("کالا یافت نشد.");

                var specificAllow = cargo.Product.AllowNegativeInventory ?? allowNegative;
                var lQty = dto.RequestedQuantity ?? 0;
                var lWt = dto.RequestedWeight ?? 0;

                bool isInsufficient = false;
                // Weight is checked for weight-controlled items with a positive Weight, otherwise
                // quantity when Quantity is positive, and if neither applies the item never counts
                // as short. For example, a RemainWeight of 30 against a requested weight of 40 is
                // insufficient.
                if (cargo.ControlMethod == InventoryControlMethod.Weight && cargo.Weight > 0)
                {
                    isInsufficient = cargo.RemainWeight < lWt;
                }
                else if (cargo.Quantity > 0)
                {
                    isInsufficient = cargo.RemainQuantity < lQty;
                }

                if (!specificAllow && isInsufficient)
                {
                    // The error names the source, or else the temporary shipper name, plus the
                    // title and the manifest's cargo or creation date in Persian format.
                    var sourceName = cargo.CargoReception?.Source?.Title ?? cargo.CargoReception?.TemporaryShipperName ?? "نامشخص";
                    var title = string.IsNullOrWhiteSpace(cargo.Title) ? "" : $" - {cargo.Title}";
                    var date = (cargo.CargoReception?.Manifest?.CargoDate ?? cargo.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString() ?? "";
                    throw new Exception($"موجودی کافی برای کالا ({sourceName}{title} ({date})) وجود ندارد.");
                }

                // Passing specificAllow makes the deduction follow the same negative-stock rule as
                // the check above.
                cargo.DecreaseInventory(lQty, lWt, specificAllow);
                cargo.CargoReception?.Manifest?.ReEvaluateStatus();

                transfer.Items.Add(new LocationTransferItem
                {
                    CargoItemId = cargo.Id,
                    SentQuantity = lQty,
                    SentWeight = lWt
                });
            }

            try
            {
                await _dbContext.SaveChangesAsync(ct);
                await transactionLock.CommitAsync(ct);
                
                // The notification is sent only after the commit, so rolled-back changes are never
                // announced.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferDraftUpdated");
                return new { Id = transfer.Id, Code = transfer.TransferCode, Date = transfer.CreatedAt };
            }
            catch (Exception)
            {
                await transactionLock.RollbackAsync(ct);
                throw;
            }
        }
        finally
        {
            semaphore.Release();
        }
    }
}
