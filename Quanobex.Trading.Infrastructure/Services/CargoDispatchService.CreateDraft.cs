/*
 * Creates a draft cargo dispatch for a customer by reserving stock from the requested cargo items
 * inside one database transaction. After the customer is confirmed, the items are locked and
 * loaded with their product, reception source and manifest graph. Each requested line is then
 * checked against remaining stock, deducted, reflected in its manifest's status and added to the
 * draft. The draft is saved, the transaction committed and all clients notified. Exceptions thrown
 * before the save leave the transaction uncommitted, and the using declaration disposes it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    /// <summary>
    /// Returns an anonymous object with the new dispatch's Id, DispatchCode and CreatedAt. Failures
    /// surface as plain Exception instances with Persian messages.
    /// </summary>
    public async Task<object> CreateDraftAsync(CreateDispatchDraftDto input, CancellationToken ct = default)
    {
        _logger.LogInformation("شروع ایجاد پیش‌نویس ارسال بار برای مشتری {CustomerId}", input.CustomerId);

        var customer = await _dbContext.Customers.FirstOrDefaultAsync(c => c.Id == input.CustomerId, ct);
        if (customer == null)
        {
            _logger.LogWarning("ایجاد پیش‌نویس لغو شد: مشتری با شناسه {CustomerId} یافت نشد.", input.CustomerId);
            throw new Exception("مشتری یافت نشد.");
        }

        // A CargoItemId listed twice is loaded once but deducted twice against the same tracked
        // entity, so the second check sees the already reduced remainder.
        var itemIds = input.Items.Select(i => i.CargoItemId).ToList();

        // Opened only after the customer check succeeds; it covers the lock, the load, every
        // inventory change and the final save.
        using var dbTransaction = await _dbContext.Database.BeginTransactionAsync(ct);

        // Runs before the items are loaded, so the reads and deductions below happen after this
        // call inside the same transaction.
        await LockCargoItemsAsync(itemIds, ct);

        // Split queries avoid one wide join across several collection includes. Ids with no
        // matching row are simply absent here and are rejected in the loop.
        var cargoItems = await _dbContext.CargoItems
            .Include(ci => ci.Product)
            .Include(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
            .Include(ci => ci.CargoReception)
                .ThenInclude(cr => cr.Manifest)
                    .ThenInclude(m => m.Receptions)
                        .ThenInclude(r => r.Items)
            .AsSplitQuery()
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync(ct);

        var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
        var sysSettings = await _settingsService.GetSystemSettingsAsync(ct);
        // Requested weights are rounded to at most two places. With a setting of 3, a request of
        // 12.345 becomes 12.34, because Math.Round on decimal rounds half to even.
        int weightDecimals = Math.Min(sysSettings.WeightDecimalPlaces, 2);

        var dispatch = new CargoDispatch
        {
            LocationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct),
            DispatchCode = await GenerateDispatchCodeAsync(ct),
            CustomerId = customer.Id,
            VehicleTypeId = input.VehicleTypeId,
            Status = CargoDispatchStatus.Draft,
            ExpireAt = TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours)
        };

        // Falls back to true when the setting is absent; a product's own AllowNegativeInventory
        // value overrides it per item.
        bool allowNegativeGlobally = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, ct);
        int itemCounter = 1;

        foreach (var dtoItem in input.Items)
        {
            var cargoItem = cargoItems.FirstOrDefault(i => i.Id == dtoItem.CargoItemId);
            if (cargoItem == null)
            {
                _logger.LogWarning("خطا در افزودن کالا: موجودی با شناسه {CargoItemId} یافت نشد.", dtoItem.CargoItemId);
                throw new Exception($"موجودی با شناسه {dtoItem.CargoItemId} یافت نشد.");
            }
            // A missing weight or quantity counts as zero.
            decimal safeReqWeight = Math.Round(dtoItem.RequestedWeight ?? 0m, weightDecimals);
            decimal reqQty = dtoItem.RequestedQuantity ?? 0m;
            bool itemNeg = cargoItem.Product.AllowNegativeInventory ?? allowNegativeGlobally;

            bool isInsufficient = false;
            // Weight-controlled items with positive weight are compared by weight; other items are
            // compared by quantity. If an item has neither, it is never flagged as short.
            if (cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0)
            {
                isInsufficient = cargoItem.RemainWeight < safeReqWeight;
            }
            else if (cargoItem.Quantity > 0)
            {
                isInsufficient = cargoItem.RemainQuantity < reqQty;
            }

            // A shortage is only rejected when negative stock is disallowed for this product.
            // Otherwise the deduction below may drive the remainder below zero.
            if (!itemNeg && isInsufficient)
            {
                // The label falls back from the source title to the temporary shipper name and
                // then to a fixed placeholder.
                var customerName = cargoItem.CargoReception?.Source?.Title ?? cargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                var title = string.IsNullOrWhiteSpace(cargoItem.Title) ? "" : " - " + cargoItem.Title;
                var dateStr = (cargoItem.CargoReception?.Manifest?.CargoDate ?? cargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString("/") ?? "";
                var itemLabel = $"{customerName}{title} ({dateStr})";

                _logger.LogWarning(
                    "خطای کمبود موجودی برای کالا {CargoItemId}. درخواستی: (تعداد {ReqQty}, وزن {ReqWgt}), موجودی: (تعداد {RemainQty}, وزن {RemainWgt})",
                    cargoItem.Id, reqQty, safeReqWeight, cargoItem.RemainQuantity, cargoItem.RemainWeight);

                throw new Exception($"موجودی کافی برای کالا ({itemLabel}) جهت رزرو وجود ندارد.");
            }

            cargoItem.DecreaseInventory(reqQty, safeReqWeight, itemNeg);
            // Re-evaluated after every deduction so the manifest status matches the reduced stock
            // before saving.
            cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

            dispatch.Items.Add(new CargoDispatchItem
            {
                CargoItemId = cargoItem.Id,
                TempCode = itemCounter++,
                RequestedQuantity = reqQty,
                RequestedWeight = safeReqWeight,
                IsAllInventory = dtoItem.IsAllInventory,
                PalletNumber = dtoItem.PalletNumber
            });
        }

        // Only the save, commit and notification are wrapped; a failure here rolls back explicitly
        // and rethrows.
        try
        {
            _dbContext.CargoDispatches.Add(dispatch);
            await _dbContext.SaveChangesAsync(ct);
            await dbTransaction.CommitAsync(ct);

            _logger.LogInformation("پیش‌نویس ارسال بار با شناسه {DispatchId} و کد {DispatchCode} با موفقیت ثبت شد.",
                dispatch.Id, dispatch.DispatchCode);

            // Sent after the commit, so clients are only told about a draft that has been
            // persisted.
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftCreated");

            return new { dispatch.Id, dispatch.DispatchCode, dispatch.CreatedAt };
        }
        catch (Exception ex)
        {
            await dbTransaction.RollbackAsync(ct);
            _logger.LogError(ex, "خطای دیتابیس در زمان ذخیره پیش‌نویس ارسال بار برای مشتری {CustomerId}", input.CustomerId);
            throw;
        }
    }

}
