/*
 * Cancels a dispatch draft and puts its requested quantities and weights back on the source cargo
 * items, builds the public invoice view for a dispatch found by its token, generates dispatch
 * codes, and counts draft and final prints. Cancellation holds a semaphore for the dispatch id and
 * then a database transaction, locks the cargo items, restores their stock, and saves, commits and
 * notifies clients, in that order. The invoice query reads without tracking and ignores query
 * filters, so it excludes deleted rows itself. The print counters load the dispatch, add one to a
 * counter and save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Core.Entities;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    public async Task CancelDraftAsync(int id, CancellationToken ct = default)
    {
        // One semaphore per dispatch id, created on first use, admits a single cancellation at a
        // time for that dispatch. It is awaited before the try so that the finally only releases a
        // semaphore that was actually acquired.
        var _lock = _dispatchLocks.GetOrAdd(id, _ => new System.Threading.SemaphoreSlim(1, 1));
        await _lock.WaitAsync(ct);
        try
        {
            // The using disposes the transaction without a commit on every early exit, including
            // the not-found and finalized throws and the early return.
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

            _logger.LogInformation("درخواست لغو پیش‌نویس ارسال بار با شناسه {DispatchId}", id);

            // The cargo items are not loaded with the slip: they are read only after the lock below.
            var dispatch = await _dbContext.CargoDispatches
                .Include(d => d.Items)
                .FirstOrDefaultAsync(d => d.Id == id, ct);

            if (dispatch == null)
            {
                _logger.LogWarning("لغو ناموفق: پیش‌نویس {DispatchId} یافت نشد.", id);
                throw new Exception("حواله یافت نشد.");
            }

            if (dispatch.Status == CargoDispatchStatus.Finalized)
            {
                _logger.LogWarning("لغو ناموفق: پیش‌نویس {DispatchId} قبلاً نهایی شده است.", id);
                throw new Exception("حواله ثبت نهایی شده قابل لغو نیست.");
            }

            if (dispatch.Status == CargoDispatchStatus.Canceled)
            {
                // بازگشت زودهنگام اگر پیش‌نویس از قبل لغو شده باشد (Canceled).
                // این کار جلوی بازگرداندن تکراری موجودی را می‌گیرد.
                return;
            }

            var itemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
            // The lock is taken for all item ids before the first cargo item is read in the loop.
            await LockCargoItemsAsync(itemIds, ct);

            // ۱. بازگرداندن موجودی اقلام به بار ورودی و تراز موجودی
            foreach (var item in dispatch.Items)
            {
                // The include chain loads the reception, its manifest and every reception and item
                // of that manifest into the context before ReEvaluateStatus runs.
                var cargoItem = await _dbContext.CargoItems
                    .Include(c => c.CargoReception)
                        .ThenInclude(r => r.Manifest)
                            .ThenInclude(m => m.Receptions)
                                .ThenInclude(r => r.Items)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(c => c.Id == item.CargoItemId, ct);

                // A dispatch item whose cargo item no longer exists is skipped, so its stock is
                // not restored and the cancellation still goes ahead.
                if (cargoItem != null)
                {
                    // بازگرداندن موجودی با استفاده از متد IncreaseInventory
                    cargoItem.IncreaseInventory(item.RequestedQuantity, item.RequestedWeight);

                    // تراز کردن وضعیت بار مجری
                    cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
            }

            // The status change and the restored stock are saved together by the single
            // SaveChangesAsync below.
            dispatch.Status = CargoDispatchStatus.Canceled;

            try
            {
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                _logger.LogInformation("پیش‌نویس ارسال بار {DispatchId} با موفقیت لغو و موجودی‌ها بازگردانده شد.", id);

                // The notification goes out only after the commit, so clients are told once the
                // new stock is stored.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftCanceled");
            }
            catch (Exception ex)
            {
                // The rollback runs before the exception is rethrown to the caller, so the failure
                // is also logged with the dispatch id.
                await transaction.RollbackAsync(ct);
                _logger.LogError(ex, "خطا در زمان لغو پیش‌نویس ارسال بار {DispatchId}", id);
                throw;
            }
        }
        finally
        {
            _lock.Release();
        }
    }



    private async Task<string> GenerateDispatchCodeAsync(CancellationToken ct)
    {
        var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
        // IgnoreQueryFilters lets codes from every row count, including rows that the context's
        // filters would otherwise hide, when the next daily code is chosen.
        return await _dbContext.CargoDispatches
            .IgnoreQueryFilters() // 💡 بررسی کد در سطح سرور بدون فیلتر تاریخ
            .Select(x => x.DispatchCode)
            .GenerateNextDailyCodeAsync(2, settings.CodeDigits, ct);
    }

    public async Task<object> GetPublicInvoiceByTokenAsync(string token, CancellationToken ct = default)
    {
        // Query filters are off here, so the IsDeleted check in the predicate is the only thing
        // that hides deleted dispatches.
        var dispatch = await _dbContext.CargoDispatches
            .AsNoTracking()
            .IgnoreQueryFilters() // 💡 استعلام عمومی بارنامه بدون فیلتر سالجاری
            .Include(x => x.Customer)
                .ThenInclude(c => c.Person)
            .Include(x => x.Driver)
                .ThenInclude(d => d.Person)
            .Include(x => x.Vehicle)
            .Include(x => x.Items)
                .ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
                            .ThenInclude(m => m.Driver)
                                .ThenInclude(d => d.Person)
            .Include(x => x.Items)
                .ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Source)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.PublicToken == token && !x.IsDeleted, ct);

        if (dispatch == null)
        {
            // An unknown token and a deleted dispatch give the same error.
            throw new Exception("بارنامه نامعتبر یا منقضی است.");
        }

        var dispatchDto = new CargoDispatchDetailDto
        {
            Id = dispatch.Id,
            DispatchCode = dispatch.DispatchCode,
            CustomerId = dispatch.CustomerId,
            CustomerName = dispatch.Customer?.Person?.FullName ?? "نامشخص",
            CustomerMobile = dispatch.Customer?.Person?.Mobile,
            CustomerAddress = dispatch.Customer?.Person?.Address,
            Status = dispatch.Status,
            CreatedAt = dispatch.CreatedAt,
            FinalizedAt = dispatch.FinalizedAt,
            DraftPrintCount = dispatch.DraftPrintCount,
            FinalPrintCount = dispatch.FinalPrintCount,
            FreightAmount = dispatch.FreightAmount,
            FreightDescription = dispatch.FreightDescription,
            DriverId = dispatch.DriverId,
            DriverName = dispatch.Driver?.Person?.FullName,
            VehiclePlate = dispatch.Vehicle?.PlateNumber,
            VehicleTypeId = dispatch.VehicleTypeId,
            WaybillUrls = dispatch.WaybillUrls ?? new List<string>(),
            Items = dispatch.Items.Where(i => !i.IsDeleted).OrderBy(i => i.Id).Select(i => new CargoDispatchDetailItemDto
            {
                Id = i.Id,
                CargoItemId = i.CargoItemId,
                TempCode = i.TempCode,
                SourceId = i.CargoItem.CargoReception.SourceId ?? 0,
                ProductName = i.CargoItem.ProductName,
                Title = i.CargoItem.Title ?? "",
                RequestedQuantity = i.RequestedQuantity,
                RequestedWeight = i.RequestedWeight,
                CreatedAt = i.CreatedAt,
                ShipperName = i.CargoItem.CargoReception.Source?.Title ?? i.CargoItem.CargoReception.TemporaryShipperName ?? "",
                SourceDriverName = i.CargoItem.CargoReception.Manifest?.Driver?.Person?.FullName ?? i.CargoItem.CargoReception.Manifest?.TemporaryDriverName,
                InitialQuantity = i.CargoItem.Quantity,
                InitialWeight = i.CargoItem.DisplayWeight,
                PalletNumber = i.PalletNumber
            }).ToList()
        };

        var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
        var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);

        // Totals are taken over the filtered items only; items of 120.5 and 79.5 give a
        // TotalRequestedWeight of 200, and a deleted third item would add nothing.
        decimal totalRequestedWeight = dispatchDto.Items.Sum(i => i.RequestedWeight);
        decimal totalRequestedQuantity = dispatchDto.Items.Sum(i => i.RequestedQuantity);

        // Items appears both inside Dispatch and at the top level, and a missing driver or plate
        // shows as "---".
        return new
        {
            Dispatch = dispatchDto,
            Items = dispatchDto.Items,
            Settings = settings,
            SystemSettings = systemSettings,
            TotalRequestedQuantity = totalRequestedQuantity,
            TotalRequestedWeight = totalRequestedWeight,
            DriverName = dispatchDto.DriverName ?? "---",
            VehiclePlate = dispatchDto.VehiclePlate ?? "---"
        };
    }


    public async Task IncrementDraftPrintCountAsync(int id, CancellationToken ct = default)
    {
        // FindAsync can return an entity the context already tracks without querying the database.
        var dispatch = await _dbContext.CargoDispatches.FindAsync(new object[] { id });
        // An unknown id is ignored without an error.
        if (dispatch != null)
        {
            // The counter is incremented in memory and then saved, so each call adds one to the
            // value this context loaded.
            dispatch.DraftPrintCount++;
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    public async Task IncrementFinalPrintCountAsync(int id, CancellationToken ct = default)
    {
        var dispatch = await _dbContext.CargoDispatches.FindAsync(new object[] { id });
        if (dispatch != null)
        {
            dispatch.FinalPrintCount++;
            await _dbContext.SaveChangesAsync(ct);
        }
    }

}
