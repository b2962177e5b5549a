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
    public async Task<object> CreateDispatchDraftAsync(CreateDispatchDraftDto input, CancellationToken ct)
    {
        _logger.LogInformation("شروع ایجاد پیش‌نویس ارسال بار برای مشتری {CustomerId}", input.CustomerId);

        var customer = await _dbContext.Customers.FirstOrDefaultAsync(c => c.Id == input.CustomerId, ct);
        if (customer == null)
        {
            _logger.LogWarning("ایجاد پیش‌نویس لغو شد: مشتری با شناسه {CustomerId} یافت نشد.", input.CustomerId);
            throw new Exception("مشتری یافت نشد.");
        }

        var itemIds = input.Items.Select(i => i.CargoItemId).ToList();

        // Everything from locking through saving runs in one transaction; an exception thrown
        // before the try block ends the method and disposes the transaction without a commit.
        using var dbTransaction = await _dbContext.Database.BeginTransactionAsync(ct);

        // Rows are locked before they are read so that two drafts reserving the same cargo item
        // cannot both pass the stock check against the same remaining amount.
        await LockCargoItemsAsync(itemIds, ct);

        // Loaded after the row locks are taken, so the remaining amounts checked below are the
        // values current inside this transaction.
        var cargoItems = await _dbContext.CargoItems
            .Include(ci => ci.Product)
            .Include(ci => ci.CargoReception)
                .ThenInclude(cr => cr.Manifest)
                    .ThenInclude(m => m.Receptions)
                        .ThenInclude(r => r.Items)
            .AsSplitQuery()
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync(ct);

        var settings = await _settingsService.GetCargoDispatchSettingsAsync(ct);
        var sysSettings = await _settingsService.GetSystemSettingsAsync(ct);
        // Weight precision is capped at two decimal places whatever the system setting says, and
        // this cap must match the one used when the draft is finalized.
        int weightDecimals = Math.Min(sysSettings.WeightDecimalPlaces, 2);

        var dispatch = new CargoDispatch
        {
            LocationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct),
            DispatchCode = await GenerateDispatchCodeAsync(ct),
            CustomerId = customer.Id,
            VehicleTypeId = input.VehicleTypeId,
            Status = CargoDispatchStatus.Pending,
            ExpireAt = TrueAppTime.TehranTime.AddHours(settings.TemporaryListValidityHours)
        };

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
            // A missing weight or quantity is reserved as zero. Example: 12.345 with two decimals
            // becomes 12.34, because Math.Round defaults to banker's rounding.
            decimal safeReqWeight = Math.Round(dtoItem.RequestedWeight ?? 0m, weightDecimals);
            decimal reqQty = dtoItem.RequestedQuantity ?? 0m;
            // A product-level setting, when present, overrides the global negative-inventory
            // setting.
            bool itemNeg = cargoItem.Product.AllowNegativeInventory ?? allowNegativeGlobally;

            bool isInsufficient = false;
            // Weight-controlled items are checked by weight only when they have a positive
            // recorded weight; otherwise quantity is checked if it is positive. With neither, the
            // item never counts as insufficient.
            if (cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0)
            {
                isInsufficient = cargoItem.RemainWeight < safeReqWeight;
            }
            else if (cargoItem.Quantity > 0)
            {
                isInsufficient = cargoItem.RemainQuantity < reqQty;
            }

            // Shortage is only an error when negative inventory is not allowed for the item;
            // otherwise the reservation goes through and may drive the remaining stock below zero.
            if (!itemNeg && isInsufficient)
            {
                var customerName = cargoItem.CargoReception?.Source?.Title ?? cargoItem.CargoReception?.TemporaryShipperName ?? "نامشخص";
                var title = string.IsNullOrWhiteSpace(cargoItem.Title) ? "" : " - " + cargoItem.Title;
                var dateStr = (cargoItem.CargoReception?.Manifest?.CargoDate ?? cargoItem.CargoReception?.Manifest?.CreatedAt)?.ToPersianDateString("/") ?? "";
                var itemLabel = $"{customerName}{title} ({dateStr})";

                _logger.LogWarning(
                    "خطای کمبود موجودی برای کالا {CargoItemId}. درخواستی: (تعداد {ReqQty}, وزن {ReqWgt}), موجودی: (تعداد {RemainQty}, وزن {RemainWgt})",
                    cargoItem.Id, reqQty, safeReqWeight, cargoItem.RemainQuantity, cargoItem.RemainWeight);

                throw new Exception($"موجودی کافی برای کالا ({itemLabel}) جهت رزرو وجود ندارد.");
            }

            // Stock is reserved at draft time, so finalization later only applies the difference
            // between final and requested amounts.
            cargoItem.DecreaseInventory(reqQty, safeReqWeight, itemNeg);
            // The manifest status depends on the remaining stock of its items, so it is recomputed
            // after each change.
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

        try
        {
            _dbContext.CargoDispatches.Add(dispatch);
            await _dbContext.SaveChangesAsync(ct);
            await dbTransaction.CommitAsync(ct);

            _logger.LogInformation("پیش‌نویس ارسال بار با شناسه {DispatchId} و کد {DispatchCode} با موفقیت ثبت شد.",
                dispatch.Id, dispatch.DispatchCode);

            // Clients are notified only after the commit, so they never see a draft that could
            // still be rolled back.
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

    public async Task FinalizeDispatchAsync(int id, FinalizeDispatchDto input, CancellationToken ct, bool keepAsDraft = false)
    {

        // All finalizations in this service share one lock, so only one runs at a time.
        await _dispatchLock.WaitAsync(ct);

        try
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

            try
            {
                var dispatch = await _dbContext.CargoDispatches
                    .Include(d => d.Items)
                    .FirstOrDefaultAsync(d => d.Id == id, ct);

                if (dispatch == null)
                    throw new Exception("ارسال یافت نشد.");

                if (dispatch.Status != CargoDispatchStatus.Pending)
                    throw new Exception("فقط پیش‌نویس‌ها قابل نهایی‌سازی هستند.");

                // Any input pallet code that already has an active pallet at the dispatch's
                // location rejects the whole finalization.
                foreach (var it in input.Items)
                {
                    var locId = dispatch.LocationId;

                    var existPallet = await _dbContext.CargoPallets
                        .FirstOrDefaultAsync(p =>
                            p.PalletCode == it.PalletCode &&
                            p.LocationId == locId &&
                            p.IsActive,
                            ct);

                    if (existPallet != null)
                        throw new Exception("پالت با این کد در این سالن قبلاً فعال شده است.");
                }

                var sysSettings = await _settingsService.GetSystemSettingsAsync(ct);
                int weightDecimals = Math.Min(sysSettings.WeightDecimalPlaces, 2);
                var quantityStrategy = sysSettings.QuantityRoundingStrategy.ToLower();
                var weightStrategy = sysSettings.WeightRoundingStrategy.ToLower();

                foreach (var dtoItem in input.Items)
                {
                    var item = dispatch.Items.FirstOrDefault(i => i.TempCode == dtoItem.TempCode);
                    // Input items whose TempCode matches no draft item are ignored.
                    if (item == null) continue;

                    // A whole-inventory item keeps its reserved amounts, and any final amounts
                    // given for it are ignored.
                    if (item.IsAllInventory)
                    {
                        item.FinalQuantity = item.RequestedQuantity;
                        item.FinalWeight = item.RequestedWeight;
                    }
                    else
                    {
                        decimal inputQty = dtoItem.FinalQuantity ?? 0m;
                        decimal inputWgt = dtoItem.FinalWeight ?? 0m;

                        // Quantities are rounded to whole units. Any unrecognised strategy rounds
                        // half away from zero, so 2.5 becomes 3.
                        decimal quantity = quantityStrategy switch
                        {
                            "ceiling" => Math.Ceiling(inputQty),
                            "floor" => Math.Floor(inputQty),
                            _ => Math.Round(inputQty, MidpointRounding.AwayFromZero)
                        };

                        // Ceiling and floor are applied at the capped precision by scaling.
                        // Example with two decimals: 1.231 becomes 1.24 with ceiling and 1.23 with
                        // floor.
                        decimal weight = weightStrategy switch
                        {
                            "ceiling" => Math.Ceiling(inputWgt * (decimal)Math.Pow(10, weightDecimals)) / (decimal)Math.Pow(10, weightDecimals),
                            "floor" => Math.Floor(inputWgt * (decimal)Math.Pow(10, weightDecimals)) / (decimal)Math.Pow(10, weightDecimals),
                            _ => Math.Round(inputWgt, weightDecimals, MidpointRounding.AwayFromZero)
                        };

                        item.FinalQuantity = quantity;
                        item.FinalWeight = weight;
                    }
                    // The pallet number is overwritten for every matched item, including
                    // whole-inventory items, and a missing value clears it.
                    item.PalletNumber = dtoItem.PalletNumber?.Trim();
                }

                // Driver and vehicle are only changed when a vehicle is given; with no vehicle,
                // any driver id in the input is ignored.
                if (input.VehicleId.HasValue)
                {
                    var vehicle = await _vehicleRepo.GetByIdAsync(input.VehicleId.Value, ct);
                    if (vehicle == null) throw new Exception("خودرو یافت نشد.");

                    if (input.DriverId.HasValue)
                    {
                        var driver = await _driverRepo.GetByIdAsync(input.DriverId.Value, ct);
                        if (driver == null) throw new Exception("راننده یافت نشد.");

                        // A driver tied to a vehicle can only be used with that vehicle; a driver
                        // with no vehicle can go with any.
                        if (driver.VehicleId.HasValue && driver.VehicleId != vehicle.Id)
                        {
                            throw new Exception("راننده انتخاب شده متعلق به خودروی دیگری است.");
                        }

                        // Driver details are copied onto the dispatch so they stay fixed even if
                        // the driver or person records change later.
                        dispatch.DriverId = driver.Id;
                        var driverPerson = await _personRepo.GetByIdAsync(driver.PersonId, ct);
                        dispatch.DriverFullNameSnapshot = driverPerson?.FullName;
                        dispatch.DriverMobileSnapshot = driverPerson?.Mobile;
                        dispatch.DriverNationalCodeSnapshot = driverPerson?.NationalCode;
                        dispatch.DriverLicenseNumberSnapshot = driver.LicenseNumber;
                    }
                    else
                    {
                        dispatch.DriverId = null;
                        dispatch.DriverFullNameSnapshot = null;
                        dispatch.DriverMobileSnapshot = null;
                        dispatch.DriverNationalCodeSnapshot = null;
                        dispatch.DriverLicenseNumberSnapshot = null;
                    }

                    dispatch.VehicleId = vehicle.Id;
                    dispatch.VehiclePlaqueSnapshot = vehicle.PlaqueNumber;
                }

                // The consignor is taken from the reception of the first item only, on the
                // assumption that all items share one consignor.
                var firstItem = dispatch.Items.FirstOrDefault();
                if (firstItem != null)
                {
                    int firstItemId = firstItem.CargoItemId;

                    var cargoItem = await _dbContext.CargoItems
                        .Where(x => x.Id == firstItemId)
                        .Select(x => new
                        {
                            x.CargoReception.SourceId,
                            x.CargoReception.TemporaryShipperName,
                            x.CargoReception.TemporaryShipperMobile,
                            x.CargoReception.TemporaryShipperNationalCode
                        })
                        .FirstOrDefaultAsync(ct);

                    if (cargoItem != null)
                    {
                        dispatch.SourceId = cargoItem.SourceId;
                        dispatch.TemporaryConsignorName = cargoItem.TemporaryShipperName;
                        dispatch.TemporaryConsignorMobile = cargoItem.TemporaryShipperMobile;
                        dispatch.TemporaryConsignorNationalCode = cargoItem.TemporaryShipperNationalCode;
                    }
                    else
                    {
                        dispatch.SourceId = null;
                        dispatch.TemporaryConsignorName = null;
                        dispatch.TemporaryConsignorMobile = null;
                        dispatch.TemporaryConsignorNationalCode = null;
                    }
                }

                dispatch.IssuedAt = TrueAppTime.TehranTime;
                dispatch.LoadingLocation = input.LoadingLocation;
                dispatch.Description = input.Description;

                int finalDetailRowNumber = 1;

                // Inventory is only adjusted when the dispatch is approved; a draft update keeps
                // the reservation made at creation.
                if (!keepAsDraft)
                {
                    bool globalBlockSetting = await _receptionSettings.ShouldBlockIfInsufficientInventoryAsync(ct);
                    bool globalNegativeSetting = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.AllowNegativeInventory", true, ct);

                    var itemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
                    // Unlike draft creation, these rows are loaded without row locks; concurrent
                    // finalizations are kept apart only by the in-process lock.
                    var currentDbItems = await _dbContext.CargoItems
                        .Include(ci => ci.Product)
                        .Include(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
                        .Where(i => itemIds.Contains(i.Id))
                        .ToDictionaryAsync(i => i.Id, ct);

                    foreach (var item in dispatch.Items)
                    {
                        // Items with no valid cargo item are skipped but still get a row number.
                        if (item.CargoItemId <= 0) continue;

                        if (currentDbItems.TryGetValue(item.CargoItemId, out var cargoItem))
                        {
                            decimal finalQty = item.FinalQuantity ?? 0m;
                            decimal finalWgt = item.FinalWeight ?? 0m;

                            // A positive delta takes more stock than was reserved and a negative
                            // one returns stock. Example: reserved 10, final 8 gives -2, releasing
                            // two units.
                            decimal deltaQty = finalQty - item.RequestedQuantity;
                            decimal deltaWgt = finalWgt - item.RequestedWeight;

                            bool itemAllowNeg = cargoItem.Product.AllowNegativeInventory ?? globalNegativeSetting;
                            bool itemBlockNeg = cargoItem.Product.BlockNegativeInventoryWhenLoading ?? globalBlockSetting;

                            // Only increases are checked against the remaining stock; a shortage
                            // blocks only when negative inventory is disallowed and blocking
                            // during loading is enabled for the product or globally.
                            if (deltaQty > 0 || deltaWgt > 0)
                            {
                                if (deltaQty > 0 && cargoItem.RemainQuantity < deltaQty)
                                {
                                    if (!itemAllowNeg && itemBlockNeg)
                                        throw new Exception($"موجودی کافی برای افزایش تعداد تخصیص‌یافته در ردیف {finalDetailRowNumber} وجود ندارد.");
                                }

                                if (deltaWgt > 0 && cargoItem.RemainWeight < deltaWgt)
                                {
                                    if (!itemAllowNeg && itemBlockNeg)
                                        throw new Exception($"موجودی کافی برای افزایش وزن تخصیص‌یافته در ردیف {finalDetailRowNumber} وجود ندارد.");
                                }
                            }

                            if (deltaQty != 0 || deltaWgt != 0)
                            {
                                cargoItem.UpdateInventoryDelta(deltaQty, deltaWgt, itemAllowNeg);
                                cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                            }
                        }
                        // Row numbers are only assigned on approval, starting at 1 in item order.
                        item.DetailRowNumber = finalDetailRowNumber++;
                    }

                    dispatch.Status = CargoDispatchStatus.Approved;
                    dispatch.DriverIsAwaitingLoading = true;
                }
                else
                {
                    dispatch.Status = CargoDispatchStatus.Pending;
                    dispatch.DriverIsAwaitingLoading = false;
                }

                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                _logger.LogInformation(
                    "ارسال بار شناسه {DispatchId} به وضعیت '{Status}' با موفقیت تغییر یافت.",
                    dispatch.Id,
                    dispatch.Status
                );

                // The exit gate is notified only for approved dispatches and only after the
                // commit, so a notification failure cannot undo the saved approval.
                if (!keepAsDraft)
                {
                    await NotifyArrivalToExitGateAsync(dispatch, ct);
                }

                await _appNotificationService.SendToAllAsync("InventoryUpdated", keepAsDraft ? "CargoDispatchDraftUpdated" : "CargoDispatchFinalized");
            }
            catch (Exception ex)
            {
                // This also runs if a notification after the commit fails.
                await transaction.RollbackAsync(ct);
                _logger.LogError(ex, "خطای دیتابیس در زمان نهایی‌سازی ارسال بالشماره {Id}", id);
                throw;
            }
        }
        finally
        {
            _dispatchLock.Release();
        }
    }
}
