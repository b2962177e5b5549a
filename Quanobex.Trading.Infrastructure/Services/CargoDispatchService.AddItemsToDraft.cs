/*
 * Reserves stock for a draft cargo dispatch by appending dispatch lines for the requested cargo
 * items. The work runs under a semaphore for that dispatch id and inside one database transaction:
 * the draft and the requested cargo items are loaded, stock is checked, inventory is decreased and
 * a line is added per item. All changes are saved and committed together, then an update
 * notification is sent to all; any exception rolls back and is rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Shared.Kernel.Extensions;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    public async Task AddItemsToDraftAsync(int id, List<DispatchDraftItemDto> newItems, CancellationToken ct = default)
    {
        // One semaphore with a count of 1 per dispatch id is kept in _dispatchLocks, so calls for
        // the same draft that share it run one at a time.
        SemaphoreSlim _lock = _dispatchLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));

        await _lock.WaitAsync(ct);
        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
            try
            {
                var entity = await _dbContext.CargoDispatches
                    .Include(d => d.Items)
                    .FirstOrDefaultAsync(d => d.Id == id, ct);

                // A missing dispatch or one no longer in Draft status throws here, and the catch
                // below rolls back the transaction.
                if (entity == null || entity.Status != CargoDispatchStatus.Draft)
                    throw new Exception("پیش‌نویس نامعتبر است.");

                var affectedItemIds = newItems.Select(i => i.CargoItemId).ToList();
                await LockCargoItemsAsync(affectedItemIds, ct);

                var affectedEntities = await _dbContext.CargoItems
                    .Include(ci => ci.Product)
                    .Include(ci => ci.CargoReception).ThenInclude(cr => cr.Manifest)
                    .Include(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
                    .Where(i => affectedItemIds.Contains(i.Id))
                    .ToListAsync(ct);

                var allowNeg = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, ct);
                var sysSettings = await _settingsService.GetSystemSettingsAsync(ct);
                // Weights are rounded to at most 2 decimals. With a setting of 3, a requested
                // 12.345 becomes 12.34, because decimal Math.Round rounds half to even by default.
                int decPlaces = Math.Min(sysSettings.WeightDecimalPlaces, 2);

                // New lines continue numbering after the highest existing TempCode. An empty draft
                // starts at 1.
                int maxTemp = entity.Items.Any() ? entity.Items.Max(i => i.TempCode) : 0;

                foreach (var item in newItems)
                {
                    var cargoItem = affectedEntities.FirstOrDefault(i => i.Id == item.CargoItemId);
                    // A requested id with no matching cargo item is skipped without error.
                    if (cargoItem != null)
                    {
                        // A missing weight or quantity is treated as 0.
                        decimal outWeight = Math.Round(item.RequestedWeight ?? 0, decPlaces);
                        decimal outQty = item.RequestedQuantity ?? 0;

                        // The product's own setting wins. Only when it is null is the global
                        // setting used, and that read passes true as its default.
                        bool allowNegativeApplied = cargoItem.Product.AllowNegativeInventory ?? allowNeg;
                        bool insufficient = false;

                        // Weight is checked only for weight-controlled items with a positive
                        // Weight. Otherwise quantity is checked when Quantity is positive. If
                        // neither applies, the item never counts as short.
                        if (cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0)
                            insufficient = cargoItem.RemainWeight < outWeight;
                        else if (cargoItem.Quantity > 0)
                            insufficient = cargoItem.RemainQuantity < outQty;

                        if (!allowNegativeApplied && insufficient)
                        {
                            // The error names the source title, falling back to the temporary
                            // shipper name and then a fixed text, plus the cargo date or manifest
                            // creation date.
                            var sourceName = cargoItem.CargoReception?.Source?.Title ?? cargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                            var productTitle = string.IsNullOrWhiteSpace(cargoItem.Title) ? "" : $" - {cargoItem.Title}";
                            var date = cargoItem.CargoReception?.Manifest?.CargoDate ?? cargoItem.CargoReception?.Manifest?.CreatedAt;
                            string dateStr = date.HasValue ? date.Value.ToPersianDateString() : "";
                            var description = $"{sourceName}{productTitle} ({dateStr})";
                            throw new Exception($"موجودی کافی برای کالا ({description}) جهت رزرو وجود ندارد.");
                        }

                        cargoItem.DecreaseInventory(outQty, outWeight, allowNegativeApplied);
                        cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

                        entity.Items.Add(new CargoDispatchItem
                        {
                            CargoItemId = cargoItem.Id,
                            TempCode = ++maxTemp,
                            RequestedQuantity = outQty,
                            RequestedWeight = outWeight,
                            IsAllInventory = item.IsAllInventory
                        });
                    }
                }

                // Inventory decreases and new lines are saved in one call, so a failure before
                // commit leaves nothing applied.
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                // The notification is sent only after a successful commit.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftUpdated");
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync(ct);
                throw;
            }
        }
        finally
        {
            // Releasing in finally keeps a failed call from blocking later calls for the same id.
            _lock.Release();
        }
    }
}
