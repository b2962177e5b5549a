/*
 * Restores a canceled cargo dispatch to Draft while holding a per-id in-process semaphore and a
 * database transaction. It loads the dispatch with each item's cargo item, product, reception,
 * manifest and source, and accepts only the Canceled status. It checks stock for every item before
 * changing any of them. It then deducts the requested amounts, re-evaluates the affected
 * manifests, sets a fresh expiry, saves, commits and broadcasts an inventory notification.
 * LockCargoItemsAsync sits between the load and the checks so that competing restorations of the
 * same cargo items are serialized.
 */
using System.Collections.Concurrent;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Events;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Core.Utils;
using Quanobex.Trading.Infrastructure.Data;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.DTOs.CargoReceptions;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    public async Task RestoreDraftAsync(int id, CancellationToken ct = default)
    {
        // قفل رشته‌ای در سطح برنامه برای جلوگیری از Double Submit در شبکه LAN
        var dispatchLock = _dispatchLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        // The semaphore allows one caller per dispatch id within this process only. Concurrent
        // restores from other processes depend on the transaction and the row locks.
        await dispatchLock.WaitAsync(ct);
        try
        {
            _logger.LogInformation("درخواست بازیابی پیش‌نویس لغو/منقضی شده با شناسه {DispatchId}", id);
            // The transaction is disposed by using, so a throw before commit (not found, wrong
            // status, short stock) leaves nothing committed.
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);
            var dispatch = await _dbContext.CargoDispatches
                .Include(d => d.Items)
                .ThenInclude(i => i.CargoItem)
                .ThenInclude(ci => ci.Product)
                .Include(d => d.Items)
                .ThenInclude(i => i.CargoItem)
                .ThenInclude(ci => ci.CargoReception)
                .ThenInclude(cr => cr.Manifest)
                .Include(d => d.Items).ThenInclude(i => i.CargoItem).ThenInclude(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
                .FirstOrDefaultAsync(d => d.Id == id, ct);
            if (dispatch == null)
            {
                _logger.LogWarning("بازیابی لغو شد: پیش‌نویس {DispatchId} یافت نشد.", id);
                throw new Exception("حواله یافت نشد.");
            }
            // Drafts and every status other than Canceled are rejected.
            if (dispatch.Status != CargoDispatchStatus.Canceled)
            {
                _logger.LogWarning("بازیابی لغو شد: وضعیت حواله {DispatchId} برابر با {Status} است.", id, dispatch.Status);
                throw new Exception("فقط پیش‌نویس‌های لغو شده یا منقضی شده قابل بازیابی هستند.");
            }
            var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
            var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);
            // Weight precision is capped at two decimals. With a setting of 3, a requested weight
            // of 12.346 is compared and deducted as 12.35.
            var weightDecimalPlaces = Math.Min(systemSettings.WeightDecimalPlaces, 2);
            // 4.1 Atomic Inventory Check Before Reverting Cancellation
            var allowNegativeInvoice = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, ct);
            var itemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
            // Row-level locking to prevent concurrent restoration of dispatches referencing same items
            await LockCargoItemsAsync(itemIds, ct);
            // This validation pass runs over all items before any mutation, so one short item
            // aborts the restore with no partial deductions.
            foreach (var dispatchItem in dispatch.Items)
            {
                var cargoItem = dispatchItem.CargoItem;
                var requestedW = Math.Round(dispatchItem.RequestedWeight, weightDecimalPlaces);
                // A non-null product setting overrides the global one. The global setting is read
                // with a fallback of true.
                bool allowNegativeItem = cargoItem.Product.AllowNegativeInventory ?? allowNegativeInvoice;
                bool isInsufficient = false;
                // Weight-controlled items with positive Weight are checked by weight, for example
                // RemainWeight 10 against a requested 12.5 is insufficient. Otherwise quantity is
                // checked only when Quantity is positive. Items with zero weight and zero quantity
                // are never treated as insufficient.
                if (cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0)
                {
                    isInsufficient = cargoItem.RemainWeight < requestedW;
                }
                else if (cargoItem.Quantity > 0)
                {
                    isInsufficient = cargoItem.RemainQuantity < dispatchItem.RequestedQuantity;
                }
                if (!allowNegativeItem && isInsufficient)
                {
                    var supplierName = cargoItem.CargoReception?.Source?.Title ?? cargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                    var titleStr = string.IsNullOrWhiteSpace(cargoItem.Title) ? "" : $" - {cargoItem.Title}";
                    var date = cargoItem.CargoReception?.Manifest?.CargoDate ?? cargoItem.CargoReception?.Manifest?.CreatedAt;
                    var dateStr = date?.ToPersianDateString("/") ?? "";
                    var itemName = $"{supplierName}{titleStr} ({dateStr})";
                    _logger.LogWarning(
                        "موجودی کافی برای بازیابی کالا {CargoItemId} در حواله {DispatchId} وجود ندارد.",
                        cargoItem.Id, id);
                    // The message reports quantities even when the failing check was by weight.
                    throw new Exception($"موجودی کافی برای بازیابی کالا ({itemName}) وجود ندارد. (موجودی فعلی: {cargoItem.RemainQuantity} عدد، نیاز پیش‌نویس: {dispatchItem.RequestedQuantity} عدد)");
                }
            }
            // 4.2 Perform State Mutation
            foreach (var dispatchItem in dispatch.Items)
            {
                var cargoItem = dispatchItem.CargoItem;
                var requestedW = Math.Round(dispatchItem.RequestedWeight, weightDecimalPlaces);
                bool allowNegativeItem = cargoItem.Product.AllowNegativeInventory ?? allowNegativeInvoice;
                // The same flag is passed to DecreaseInventory, and the same rounded weight is
                // used as in the check.
                cargoItem.DecreaseInventory(dispatchItem.RequestedQuantity, requestedW, allowNegativeItem);
                // The manifest status is re-evaluated after every item, so a manifest shared by
                // several items is evaluated once per item.
                cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
            }

            dispatch.Status = CargoDispatchStatus.Draft;
            // The expiry is measured from the current Tehran time. With 24 validity hours, a
            // restore at 10:00 expires at 10:00 the next day.
            dispatch.ExpireAt = TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours);

            try
            {
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                _logger.LogInformation("پیش‌نویس {DispatchId} با موفقیت بازیابی شد و زمان انقضای آن تمدید گردید.", id);
                // Clients are notified only after the commit has returned.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftRestored");
            }
            catch (Exception ex)
            {
                // The original exception is rethrown after rollback so the caller sees the real
                // failure.
                await transaction.RollbackAsync(ct);
                _logger.LogError(ex, "خطا در زمان ذخیره‌سازی عملیات بازیابی پیش‌نویس {DispatchId}", id);
                throw;
            }
        }
        finally
        {
            // Release in finally frees the semaphore on every exit path, including validation
            // failures.
            dispatchLock.Release();
        }
    }
}
