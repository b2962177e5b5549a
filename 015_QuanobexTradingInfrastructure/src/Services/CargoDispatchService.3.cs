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
    /// <summary>
    /// Cancels a draft dispatch and returns its reserved quantity and weight to each source cargo
    /// item. A finalized slip is rejected, and a slip that is already canceled returns without
    /// changes. Concurrent cancels of the same id in this process run one at a time through the
    /// per-id semaphore.
    /// </summary>
    public async Task CancelDraftAsync(int id, CancellationToken ct = default)
    {
        // The semaphore is created once per dispatch id and kept in the shared map. A second
        // cancel of the same id waits here, then sees the Canceled status and returns.
        var _lock = _dispatchLocks.GetOrAdd(id, _ => new System.Threading.SemaphoreSlim(1, 1));
        await _lock.WaitAsync(ct);
        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

            _logger.LogInformation("درخواست لغو پیش‌نویس ارسال بار با شناسه {DispatchId}", id);

            var dispatch = await _dbContext.CargoDispatches
                .Include(d => d.Items)
                    .ThenInclude(i => i.CargoItem)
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

            // The source cargo items are locked before any of them is read. Their inventory is
            // then increased from values that no other writer can change before the commit.
            var itemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
            await LockCargoItemsAsync(itemIds, ct);

            // ۱. بازگرداندن موجودی اقلام به بار ورودی و تراز موجودی
            foreach (var item in dispatch.Items)
            {
                // The manifest and all its receptions and their items are loaded because
                // ReEvaluateStatus on the manifest needs the whole set. AsSplitQuery keeps this
                // deep include from turning into one wide joined query.
                var cargoItem = await _dbContext.CargoItems
                    .Include(c => c.CargoReception)
                        .ThenInclude(r => r.Manifest)
                            .ThenInclude(m => m.Receptions)
                                .ThenInclude(r => r.Items)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(c => c.Id == item.CargoItemId, ct);

                // A source item that no longer exists is skipped. The slip is still marked
                // Canceled, and nothing is returned for that line.
                if (cargoItem != null)
                {
                    // بازگرداندن موجودی با استفاده از متد IncreaseInventory
                    cargoItem.IncreaseInventory(item.RequestedQuantity, item.RequestedWeight);

                    // تراز کردن وضعیت بار مجری
                    cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
            }

            dispatch.Status = CargoDispatchStatus.Canceled;

            try
            {
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                _logger.LogInformation("پیش‌نویس ارسال بار {DispatchId} با موفقیت لغو و موجودی‌ها بازگردانده شد.", id);

                // The notification goes out only after the commit, so listeners never see stock
                // that was rolled back.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftCanceled");
            }
            catch (Exception ex)
            {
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

    /// <summary>
    /// Finalizes a draft. It sets the scale code once, copies the dates, driver and freight fields,
    /// checks each line's new weight against stock, and builds the waybill codes. Both the first
    /// save and the waybill save happen inside one transaction.
    /// </summary>
    public async Task FinalizeDispatchAsync(int id, FinalizeDispatchDto input, bool keepAsDraft = false, CancellationToken ct = default)
    {
        using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

        var dispatch = await _dbContext.CargoDispatches
            .Include(d => d.Items)
                .ThenInclude(di => di.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
            .FirstOrDefaultAsync(d => d.Id == id, ct) ?? throw new Exception("حواله یافت نشد.");

        if (dispatch.Status == CargoDispatchStatus.Finalized || dispatch.Status == CargoDispatchStatus.Canceled)
            throw new Exception("این حواله هم\u200cاکنون تسویه یا لغو شده است.");

        // ثبت کد ترازو رسمی (یک بار در زمان نهایی‌سازی ثبت می‌شود و برای همیشه ثابت است)
        if ((!string.IsNullOrEmpty(input.ManualScaleNumber) || input.ScaleCodeId.HasValue) && !dispatch.ScaleCodeId.HasValue && !dispatch.ManualScaleNumber.HasValue)
        {
            int finalId;
            if (!string.IsNullOrEmpty(input.ManualScaleNumber))
            {
                // A manual number takes priority over a ScaleCodeId and is mapped to a scale code
                // id for outgoing traffic.
                finalId = await ScaleCodeSequenceHelper.ConvertManualToScaleIdAsync(_dbContext, input.ManualScaleNumber, Quanobex.Trading.Core.Constants.ScaleCodeTrafficType.Outgoing, ct);
            }
            else
            {
                finalId = input.ScaleCodeId!.Value;
            }
            dispatch.ScaleCodeId = finalId;
        }

        dispatch.FactorDate = PersianDateHelper.ConvertToGregorian(input.FactorDate);
        dispatch.LoadingDate = PersianDateHelper.ConvertToGregorian(input.LoadingDate);

        dispatch.Status = CargoDispatchStatus.Finalized;
        dispatch.FinalizedAt = DateTime.UtcNow;

        dispatch.DriverId = input.DriverId;
        dispatch.VehicleId = input.VehicleId;
        dispatch.VehicleTypeId = input.VehicleTypeId;
        dispatch.FreightAmount = input.FreightAmount;
        dispatch.FreightDescription = input.FreightDescription;
        dispatch.SpecialPriceDescription = input.SpecialPriceDescription;
        dispatch.TruckDimensions = input.TruckDimensions;
        dispatch.PackingDetails = input.PackingDetails;

        dispatch.ShipmentStatus = ShipmentStatus.Pending;

        // Input lines that do not match an existing dispatch line are ignored. Lines cannot be
        // added here.
        if (input.Items != null && input.Items.Any())
        {
            var itemIds = input.Items.Select(i => i.CargoItemId).ToList();
            await LockCargoItemsAsync(itemIds, ct);

            foreach (var inputItem in input.Items)
            {
                var dispatchItem = dispatch.Items.FirstOrDefault(di => di.CargoItemId == inputItem.CargoItemId);
                if (dispatchItem != null)
                {
                    if (inputItem.RequestedWeight < 0 || inputItem.RequestedQuantity < 0)
                        throw new Exception("وزن و تعداد درخواستی نمی‌تواند منفی باشد.");

                    var cargoItem = dispatchItem.CargoItem;
                    if (cargoItem != null)
                    {
                        // Only the increase over the reserved weight is checked against stock.
                        // Example: reserved 500, new 800, current weight 200 gives an adjustment
                        // of 300, which is more than 200, so this throws and reports 700 as the
                        // maximum. A decrease gives a negative adjustment and always passes.
                        var weightAdjustment = inputItem.RequestedWeight - dispatchItem.RequestedWeight;
                        var availableWeight = cargoItem.CurrentWeight;

                        if (weightAdjustment > availableWeight)
                        {
                            throw new Exception($"امکان افزایش وزن رزرو شده به {inputItem.RequestedWeight} برای بار '{cargoItem.Description}' وجود ندارد. حداکثر مجاز: {availableWeight + dispatchItem.RequestedWeight}");
                        }
                    }

                    dispatchItem.RequestedWeight = inputItem.RequestedWeight;
                    // The quantity is rounded with Math.Round's default midpoint rule, so 2.5
                    // becomes 2 and 3.5 becomes 4.
                    dispatchItem.RequestedQuantity = (int)Math.Round(inputItem.RequestedQuantity);
                }
            }
        }

        await _dbContext.SaveChangesAsync(ct);

        // 💡 فاز ۲: تولید شماره‌های ملی (بارنامه) در حین صدور نهایی
        if (dispatch.WaybillUrls == null)
            dispatch.WaybillUrls = new List<string>();

        // Waybill codes are generated only when the list is empty, so codes that already exist are
        // kept as they are. Example: ScaleCodeId 1405 with WaybillCount 3 gives "1405", "1405-2"
        // and "1405-3". A WaybillCount of zero or less adds nothing.
        if (dispatch.WaybillUrls.Count == 0)
        {
            for (int i = 0; i < dispatch.WaybillCount; i++)
            {
                var finalCode = i == 0
                    ? dispatch.ScaleCodeId.ToString()
                    : $"{dispatch.ScaleCodeId}-{i + 1}";

                dispatch.WaybillUrls.Add(finalCode);
            }
        }

        await _dbContext.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }


    /// <summary>
    /// Builds the next daily dispatch code. Query filters are bypassed so that every stored code is
    /// considered when picking the next number.
    /// </summary>
    private async Task<string> GenerateDispatchCodeAsync(CancellationToken ct)
    {
        var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
        return await _dbContext.CargoDispatches
            .IgnoreQueryFilters() // 💡 بررسی کد در سطح سرور بدون فیلتر تاریخ
            .Select(x => x.DispatchCode)
            .GenerateNextDailyCodeAsync(2, settings.CodeDigits, ct);
    }

    /// <summary>
    /// Serves the public invoice for a token. Because query filters are bypassed, slips from any
    /// period are found, so soft deletion has to be checked by hand here and on the lines. An
    /// unknown or deleted token throws.
    /// </summary>
    public async Task<object> GetPublicInvoiceByTokenAsync(string token, CancellationToken ct = default)
    {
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
                Description = i.CargoItem.Description,
                Code = i.CargoItem.Code,
                OriginReceptionNumber = i.CargoItem.CargoReception.ScaleCodeId.ToString(), // شماره بارنامه ترازوی واردات
                ProductType = i.CargoItem.ProductType,
                ContainerNumber = i.CargoItem.ContainerNumber,
                RequestedQuantity = i.RequestedQuantity,
                RequestedWeight = i.RequestedWeight,
                CreatedAt = i.CreatedAt,
                ShipperName = i.CargoItem.CargoReception.Source != null ? i.CargoItem.CargoReception.Source.Company ?? i.CargoItem.CargoReception.Source.FullName : null,
                BaseQuantity = i.CargoItem.BaseQuantity,
                BaseWeight = i.CargoItem.BaseWeight
            }).ToList()
        };

        var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
        var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);

        // The totals are computed from the filtered lines only, so deleted lines never count.
        decimal totalRequestedWeight = dispatchDto.Items.Sum(i => i.RequestedWeight);
        decimal totalRequestedQuantity = dispatchDto.Items.Sum(i => i.RequestedQuantity);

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

    /// <summary>
    /// Edits a slip that is already finalized. Only the weight difference on each line moves stock:
    /// an increase takes from InventoryWeight and a decrease gives weight back. The receptions and
    /// manifests involved are then re-evaluated.
    /// </summary>
    public async Task UpdateFinalizedDispatchAsync(int id, UpdateFinalizedDispatchDto input, CancellationToken ct = default)
    {
        using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

        var dispatch = await _dbContext.CargoDispatches
            .Include(d => d.Items)
                .ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
            .FirstOrDefaultAsync(d => d.Id == id, ct) ?? throw new Exception("حواله یافت نشد.");

        if (dispatch.Status != CargoDispatchStatus.Finalized)
            throw new Exception("فقط حواله‌های ثبت شده نهایی قابل ویرایش هستند.");

        if (input.Items != null && input.Items.Any())
        {
            var itemIds = input.Items.Select(i => i.CargoItemId).ToList();
            await LockCargoItemsAsync(itemIds, ct);
        }

        dispatch.FactorDate = PersianDateHelper.ConvertToGregorian(input.FactorDate);
        dispatch.LoadingDate = PersianDateHelper.ConvertToGregorian(input.LoadingDate);

        dispatch.FreightAmount = input.FreightAmount;
        dispatch.FreightDescription = input.FreightDescription;
        dispatch.SpecialPriceDescription = input.SpecialPriceDescription;
        dispatch.TruckDimensions = input.TruckDimensions;
        dispatch.PackingDetails = input.PackingDetails;

        dispatch.DriverId = input.DriverId;
        dispatch.VehicleId = input.VehicleId;
        dispatch.VehicleTypeId = input.VehicleTypeId;

        if (input.Items != null && input.Items.Any())
        {
            // The old weights are captured before the input overwrites them, because the
            // adjustment is new minus old. ToDictionary throws if two lines share the same
            // CargoItemId.
            var previousWeightsByItem = dispatch.Items.ToDictionary(i => i.CargoItemId, i => i.RequestedWeight);

            foreach (var inputItem in input.Items)
            {
                var dispatchItem = dispatch.Items.FirstOrDefault(di => di.CargoItemId == inputItem.CargoItemId);
                if (dispatchItem != null)
                {
                    var requestedQuantity = (int)Math.Round(inputItem.RequestedQuantity);
                    dispatchItem.RequestedWeight = inputItem.RequestedWeight;
                    dispatchItem.RequestedQuantity = requestedQuantity;
                }
            }

            // --- مدیریت موجودی بین بارها (Inventory Adjustments) در حالت ویرایش نهایی ---
            var affectedReceptionIds = new HashSet<int>();

            // Every line of the slip is processed, not just the edited ones. A line that was not
            // edited has an adjustment of zero.
            foreach (var dispatchItem in dispatch.Items)
            {
                var cargoItem = dispatchItem.CargoItem;
                if (cargoItem != null)
                {
                    affectedReceptionIds.Add(cargoItem.CargoReceptionId);

                    var previousWeight = previousWeightsByItem.TryGetValue(dispatchItem.CargoItemId, out var pw) ? pw : 0;
                    var weightAdjustment = dispatchItem.RequestedWeight - previousWeight;

                    var availableWeight = cargoItem.CurrentWeight;

                    // Example: previous 400, new 600, current 150 gives an adjustment of 200,
                    // which is more than 150, so this throws and reports 550 as the maximum.
                    if (weightAdjustment > availableWeight)
                    {
                        throw new Exception($"امکان افزایش وزن رزرو شده به {dispatchItem.RequestedWeight} برای بار '{cargoItem.Description}' وجود ندارد. حداکثر مجاز: {availableWeight + previousWeight}");
                    }

                    // This second check keeps InventoryWeight from going below zero even when it
                    // is out of step with CurrentWeight.
                    if (cargoItem.InventoryWeight < weightAdjustment)
                        throw new Exception($"خطای همگام\u200cسازی: وزن انباری بار '{cargoItem.Description}' ({cargoItem.InventoryWeight}) کمتر از تعدیل درخواستی ({weightAdjustment}) است.");

                    // بروزرسانی موجودی انباری
                    cargoItem.InventoryWeight -= weightAdjustment;
                }
            }

            // --- به‌روزرسانی نهایی وضعیت بارها ---
            foreach (var recId in affectedReceptionIds)
            {
                // Each affected reception is reloaded with its items and its manifest's items, so
                // both status re-evaluations can see the new weights.
                var reception = await _dbContext.CargoReceptions
                    .Include(cr => cr.Items)
                    .Include(cr => cr.Manifest)
                        .ThenInclude(m => m.Receptions)
                            .ThenInclude(r => r.Items)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(cr => cr.Id == recId, ct);

                if (reception != null)
                {
                    reception.ReEvaluateStatus();
                    reception.Manifest?.ReEvaluateStatus();
                }
            }

            // ارسال اعلان به‌روزرسانی انباری
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchFinalizedUpdated");
        }

        await _dbContext.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// A slip that does not exist is ignored, and nothing is saved.
    /// </summary>
    public async Task IncrementDraftPrintCountAsync(int id, CancellationToken ct = default)
    {
        var dispatch = await _dbContext.CargoDispatches.FindAsync(new object[] { id });
        if (dispatch != null)
        {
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

    public async Task<List<DailyDispatchReportDto>> GetDailyFinalizedReportAsync(CancellationToken ct = default)
    {
        // "Today" uses the server's local date, and the range is half-open, from midnight up to
        // the next midnight.
        var today = DateTime.Now.Date;
        var tomorrow = today.AddDays(1);

        var query = _dbContext.CargoDispatches
            .Where(x => x.Status == CargoDispatchStatus.Finalized
                        && x.FinalizedAt.HasValue
                        && x.FinalizedAt.Value >= today
                        && x.FinalizedAt.Value < tomorrow)
            .Include(d => d.Customer).ThenInclude(c => c.Person)
            .Include(d => d.Items);

        var items = await query
            .Select(d => new DailyDispatchReportDto
            {
                Id = d.Id,
                DispatchCode = d.ScaleCodeId.ToString(),
                CustomerName = d.Customer != null && d.Customer.Person != null ? d.Customer.Person.FullName : "نامشخص",
                TotalWeight = d.Items.Sum(i => i.RequestedWeight),
                TotalQuantity = d.Items.Sum(i => i.RequestedQuantity),
                FinalizedAtJalali = PersianDateHelper.ToJalali(d.FinalizedAt, "yyyy/MM/dd HH:mm:ss"),
                IsPrinted = d.FinalPrintCount > 0
            })
            .OrderByDescending(x => x.Id)
            .ToListAsync(ct);

        return items;
    }
}
