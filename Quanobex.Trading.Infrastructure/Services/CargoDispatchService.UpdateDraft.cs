/*
 * Replaces the line items of a draft cargo dispatch with a new set. It returns the stock held by
 * the old items and reserves stock for the new ones inside one database transaction. Edits of the
 * same dispatch id are serialized by a semaphore taken from _dispatchLocks. Inside the transaction
 * the code loads the data, locks rows through LockCargoItemsAsync, adjusts inventory, re-evaluates
 * manifest status and saves. A missing dispatch, customer or cargo item, a non-draft status, or a
 * shortage without negative-inventory permission throws before SaveChangesAsync runs. On success a
 * notification is broadcast and an anonymous object is returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    /// <summary>
    /// input.Items fully replaces the existing items; nothing from the old list is kept unless it
    /// is sent again.
    /// </summary>
    public async Task<object> UpdateDraftAsync(int id, CreateDispatchDraftDto input, CancellationToken ct = default)
    {
        // Every call for the same id shares one semaphore with a count of 1, so a second edit of
        // that dispatch waits here while other ids proceed.
        var semaphore = _dispatchLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        // The wait sits before try so that a cancelled wait, which never acquired the semaphore,
        // does not reach the Release in finally.
        await semaphore.WaitAsync(ct);
        try
        {
            // Reads, locks and writes share this transaction; any early throw leaves it
            // uncommitted and the using disposes it.
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

            _logger.LogInformation("شروع ویرایش پیش‌نویس ارسال بار با شناسه {DispatchId}", id);

            // 💡 استفاده از جداسازی کوئری برای جلوگیری از Cartesian Explosion در پیش‌نویس
            // ۱. دریافت حواله فعلی با بارگذاری تو در تو
            var dispatch = await _dbContext.CargoDispatches
                .Include(d => d.Items)
                    .ThenInclude(i => i.CargoItem)
                        .ThenInclude(ci => ci.CargoReception)
                            .ThenInclude(cr => cr.Manifest)
                                .ThenInclude(m => m.Receptions)
                                    .ThenInclude(r => r.Items)
                .AsSplitQuery()
                .FirstOrDefaultAsync(d => d.Id == id, ct);

            if (dispatch == null)
            {
                _logger.LogWarning("ویرایش لغو شد: پیش‌نویس {DispatchId} یافت نشد.", id);
                throw new Exception("حواله یافت نشد.");
            }

            if (dispatch.Status != CargoDispatchStatus.Draft)
            {
                _logger.LogWarning("ویرایش لغو شد: وضعیت پیش‌نویس {DispatchId} برابر با {Status} است.", id, dispatch.Status);
                throw new Exception("فقط پیش‌نویس قابل ویرایش است.");
            }

            var customer = await _dbContext.Customers.FirstOrDefaultAsync(c => c.Id == input.CustomerId, ct);
            if (customer == null)
            {
                _logger.LogWarning("ویرایش لغو شد: مشتری {CustomerId} یافت نشد.", input.CustomerId);
                throw new Exception("مشتری یافت نشد.");
            }

            // به‌روزرسانی اطلاعات سرلیست
            dispatch.CustomerId = customer.Id;
            dispatch.VehicleTypeId = input.VehicleTypeId;

            // ۲. استخراج شناسه کالاهای جدید و قدیمی برای قفل‌گذاری منابع
            var itemIds = input.Items.Select(i => i.CargoItemId).ToList();
            // Both the stock being returned and the stock being reserved are locked; an id in both
            // lists appears twice, e.g. old [4] and new [4, 9] give [4, 4, 9].
            var allItemIdsToLock = dispatch.Items.Select(i => i.CargoItemId).Concat(itemIds).ToList();

            // قفل‌گذاری موجودی‌ها
            await LockCargoItemsAsync(allItemIdsToLock, ct);

            // ۳. برگرداندن موجودی رزروهای قبلی پیش‌نویس به حالت دسترس‌پذیر
            foreach (var item in dispatch.Items)
            {
                // Restoring before reserving lets a kept item count its own earlier reservation.
                // For example, remain 2 plus old reservation 5 gives 7, which covers a new request
                // of 6. The later CargoItems query returns these same tracked instances, so it
                // sees the restored values.
                item.CargoItem.IncreaseInventory(item.RequestedQuantity, item.RequestedWeight);

                // 💡 به‌روزرسانی وضعیت منیفست مربوط به کالاهای برگردانده شده
                item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
            }

            // پاک کردن سطرهای قبلی پیش‌نویس
            _dbContext.CargoDispatchItems.RemoveRange(dispatch.Items);
            // Clearing the collection leaves only the lines added in the loop below.
            dispatch.Items.Clear();

            // ۴. جستجوی انبوه موجودی‌های جدید برای جلوگیری از مشکل N+1 Query با بارگذاری منیفست و محصول
            var allItems = await _dbContext.CargoItems
                .Include(ci => ci.Product)
                .Include(ci => ci.CargoReception).ThenInclude(cr => cr.Source)
                .Include(ci => ci.CargoReception)
                    .ThenInclude(cr => cr.Manifest)
                        .ThenInclude(m => m.Receptions)
                            .ThenInclude(r => r.Items)
                .AsSplitQuery()
                .Where(i => itemIds.Contains(i.Id))
                .ToListAsync(ct);

            var cargoDispatchSettings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
            var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);
            // Weight precision is capped at 2 decimals, so with a setting of 3 a request of 1.2345
            // becomes 1.23.
            var weightDecimalPlaces = Math.Min(systemSettings.WeightDecimalPlaces, 2);

            // تنظیم انقضای جدید
            dispatch.ExpireAt = TrueAppTime.TehranTime.AddHours(cargoDispatchSettings.TemporaryListValidityHours);

            // If the key is absent, the default of true allows negative inventory.
            bool salesAllowNegativeInventory = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, ct);
            // TempCode is renumbered from 1 in input order on every edit.
            int tempCode = 1;

            // ۵. رزرو مجدد موجودی بر اساس ورودی جدید و محاسبات گرد شده
            foreach (var dtoItem in input.Items)
            {
                // A CargoItemId repeated in the input adds a separate line each time, and the
                // second check sees stock already reduced by the first.
                var cargoItem = allItems.FirstOrDefault(i => i.Id == dtoItem.CargoItemId);
                if (cargoItem == null)
                {
                    _logger.LogWarning("خطا در ویرایش پیش‌نویس: موجودی با شناسه {CargoItemId} یافت نشد.", dtoItem.CargoItemId);
                    throw new Exception($"موجودی با شناسه {dtoItem.CargoItemId} یافت نشد.");
                }

                var reqWgt = Math.Round(dtoItem.RequestedWeight ?? 0m, weightDecimalPlaces);
                // A missing quantity or weight counts as 0, which never triggers the shortage
                // check.
                var reqQty = dtoItem.RequestedQuantity ?? 0m;

                // بررسی مجوز منفی کالا
                bool canNeg = cargoItem.Product.AllowNegativeInventory ?? salesAllowNegativeInventory;

                bool hasInsufficientStock = false;
                // Weight is checked only for weight-controlled items with a positive total weight.
                // Otherwise quantity is checked if it is positive. An item with neither is never
                // flagged.
                if (cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0)
                {
                    hasInsufficientStock = cargoItem.RemainWeight < reqWgt;
                }
                else if (cargoItem.Quantity > 0)
                {
                    hasInsufficientStock = cargoItem.RemainQuantity < reqQty;
                }

                if (!canNeg && hasInsufficientStock)
                {
                    // The message names the shipper from the source title, then the temporary
                    // shipper name, then a placeholder.
                    var customerName = cargoItem.CargoReception?.Source?.Title ?? cargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                    var title = string.IsNullOrWhiteSpace(cargoItem.Title) ? "" : $" - {cargoItem.Title}";
                    var dateStr = (cargoItem.CargoReception?.Manifest?.CargoDate ?? cargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString() ?? "";

                    _logger.LogWarning("خطای کمبود موجودی در زمان ویرایش پیش‌نویس {DispatchId} برای کالا {CargoItemId}. درخواستی: (تعداد {ReqQty}, وزن {ReqWgt}), موجودی واقعی: (تعداد {RemainQty}, وزن {RemainWgt})",
                        id, cargoItem.Id, reqQty, reqWgt, cargoItem.RemainQuantity, cargoItem.RemainWeight);
                    throw new Exception($"موجودی کافی برای کالا ({customerName}{title} ({dateStr})) جهت رزرو وجود ندارد.");
                }

                // رزرو بر اساس وضعیت واقعی موجودی و مجوز منفی
                cargoItem.DecreaseInventory(reqQty, reqWgt, canNeg);

                // 💡 به‌روزرسانی وضعیت منیفست مربوط به کالاهای جدید کسر شده
                cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

                // The stored requested values are what the restore step above adds back on the
                // next edit.
                dispatch.Items.Add(new CargoDispatchItem
                {
                    CargoItemId = cargoItem.Id,
                    TempCode = tempCode++,
                    RequestedQuantity = reqQty,
                    RequestedWeight = reqWgt,
                    IsAllInventory = dtoItem.IsAllInventory,
                    PalletNumber = dtoItem.PalletNumber
                });
            }

            // ۶. ذخیره‌سازی نهایی و تأیید تراکنش
            try
            {
                // Saving before commit sends all removals, inventory changes and new lines within
                // the open transaction.
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                _logger.LogInformation("پیش‌نویس ارسال بار {DispatchId} با موفقیت ویرایش و بروزرسانی شد.", id);

                // 💡 اعلان آنی برای بروزرسانی لیست پیش‌نویس‌ها در صفحه تقسیم‌بندی
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftUpdated");

                return new { dispatch.Id, dispatch.DispatchCode, dispatch.CreatedAt };
            }
            catch (Exception ex)
            {
                // This rollback covers failures raised from the save, the commit, the notification
                // or the return after them.
                await transaction.RollbackAsync(ct);
                _logger.LogError(ex, "خطای دیتابیس در زمان ویرایش پیش‌نویس ارسال بار {DispatchId}", id);
                throw;
            }
        }
        finally
        {
            // Released on every path, including thrown exceptions, so later edits of this id are
            // not blocked.
            semaphore.Release();
        }
    }

}
