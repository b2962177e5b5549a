/*
 * Deletes a cargo manifest with its receptions, items and payments, reads one back into an
 * editable DTO, rewrites its freight and driver-pay figures, and pushes it to the legacy
 * accounting side. DeleteAsync checks that the manifest exists, is open, is not settled in legacy
 * and has no moved stock. It then queues the linked legacy ids in SyncDeleteQueue and removes
 * everything in a single save. UpdateFreightAsync recomputes the totals and clears
 * IsSyncedToLegacy, and SyncReceptionToLegacyAsync sets that flag again after the gateway call.
 * All methods share _dbContext, and both write paths send an InventoryUpdated notification after
 * saving.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoReceptionService : ICargoReceptionService
    {
        // 2️⃣ متد حذف نهایی و بدون گره در دیتابیس (Refined Deep Cascade)
        public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
        {
            // One semaphore per manifest id, created on first use in the shared dictionary, so two
            // deletes of the same id run one after the other while other ids are not blocked.
            var _lock = _manifestLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            // If cancellation fires while waiting, the lock was never taken and the try/finally
            // below is not entered, so no Release runs for it.
            await _lock.WaitAsync(cancellationToken);

            try
            {
                _logger.LogInformation("درخواست حذف پذیرش بار (سردفتر) با شناسه {ManifestId}", id);

                // The query is tracked because the graph must be removed. It brings in items and
                // payments so the checks and the removal see every dependent row, and AsSplitQuery
                // issues a separate SQL query per included collection.
                var manifest = await _dbContext.CargoManifests
                    .AsSplitQuery()
                    .Include(m => m.Vehicle)
                    .Include(m => m.Receptions)
                        .ThenInclude(r => r.Source)
                    .Include(m => m.Receptions)
                        .ThenInclude(r => r.Items)
                    .Include(m => m.Payments)
                    .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

                // Each guard below throws a plain Exception, and the outer finally still releases
                // the lock.
                if (manifest == null)
                {
                    _logger.LogWarning("حذف لغو شد: سردفتر {ManifestId} یافت نشد.", id);
                    throw new Exception("سردفتر یافت نشد.");
                }

                if (manifest.IsClosed)
                {
                    _logger.LogWarning("حذف لغو شد: سردفتر {ManifestId} ثبت نهایی (بسته) شده است.", id);
                    throw new Exception("سردفتر ثبت نهایی شده و قابل حذف نیست.");
                }

                // Unlike the other guards, this one throws without logging a warning first.
                if (manifest.IsSettledInLegacy)
                {
                    throw new Exception("صافی این سردفتر در سیستم حسابداری بسته شده و قابل حذف نمی‌باشد.");
                }

                // An item counts as moved when quantity differs from remaining quantity or weight
                // differs by more than 0.001. For example, weight 500 against remain 499.999
                // differs by exactly 0.001 and passes, while remain 499.99 differs by 0.01 and
                // blocks the delete.
                bool hasTransactions = manifest.Receptions.SelectMany(r => r.Items)
                    .Any(i => i.Quantity != i.RemainQuantity || Math.Abs(i.Weight - i.RemainWeight) > 0.001m);

                if (hasTransactions)
                {
                    _logger.LogWarning("حذف لغو شد: بخشی از بارهای سردفتر {ManifestId} فروش رفته یا ارسال شده است.", id);
                    throw new Exception("به دلیل فروش بخشی از موجودی این سردفتر، حذف آن امکان‌پذیر نیست.");
                }

                // Ids are not de-duplicated, so two items pointing at the same barnameh add two
                // queue rows.
                var linkedBarnamehIds = manifest.Receptions.SelectMany(r => r.Items)
                    .Where(i => i.LegacyBarnamehId.HasValue)
                    .Select(i => i.LegacyBarnamehId!.Value)
                    .ToList();

                foreach (var bId in linkedBarnamehIds)
                {
                    // Queue rows are only added to the context here. They are written by the same
                    // SaveChangesAsync as the removal, so they land together with it or not at
                    // all.
                    _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue { EntityType = "Barnameh", LegacyId = bId });
                }

                // ثبت در صف حذف دلفی برای واچ‌داگ (Watchdog)
                // ثبت تراکنش‌های مالی (پرداخت کرایه چک/حواله) در صف حذف
                foreach (var t in manifest.Payments.ToList())
                {
                    // A comparison on a nullable id is false for null, so only positive ids are
                    // queued. Each payment can add up to three ParDar rows.
                    if (t.LegacyPardarId > 0) _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue { EntityType = "ParDar", LegacyId = t.LegacyPardarId.Value });
                    if (t.LegacyPardarId2 > 0) _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue { EntityType = "ParDar", LegacyId = t.LegacyPardarId2.Value });
                    if (t.LegacyPardarId3 > 0) _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue { EntityType = "ParDar", LegacyId = t.LegacyPardarId3.Value });
                    
                    // Payments are removed explicitly rather than left to the cascade, while the
                    // loop walks a ToList snapshot of the collection.
                    _dbContext.FinancialTransactions.Remove(t);
                }

                try
                {
                    // پاک کردن سند والد که تمام زیرمجموعه‌ها (والدها و فرزندها) با Cascade حذف می‌شوند
                    _dbContext.CargoManifests.Remove(manifest);
                    // One save commits the queue rows, the payment deletions and the cascaded
                    // manifest removal.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("سردفتر {ManifestId} به همراه اقلام آن با موفقیت حذف شد.", id);
                    // The notification is reached only after a successful save.
                    await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoReceptionDeleted");
                }
                catch (Exception dbEx)
                {
                    // The error is logged and rethrown unchanged, and the lock is still released
                    // by the outer finally.
                    _logger.LogError(dbEx, "خطای دیتابیس در زمان حذف سردفتر {ManifestId}", id);
                    throw;
                }
            }
            finally
            {
                // Runs on success, on every guard exception and on save failure, so the per-id
                // semaphore is always freed once acquired.
                _lock.Release();
            }
        }

        /// <summary>
        /// Loads the manifest graph read-only and flattens it into the same DTO shape used for
        /// creation, throwing if the id does not exist.
        /// </summary>
        public async Task<CreateCargoReceptionDto> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            // همه Include ها با هم گراف را می‌سازند — یک LINQ واحد به جای شش query جداگانه.
            // AsSplitQuery: جلوگیری از cross-join سنگین.
            var manifest = await _dbContext.CargoManifests
                .AsSplitQuery()
                .AsNoTracking()
                .Include(m => m.Driver)
                    .ThenInclude(d => d.Person)
                .Include(m => m.Vehicle)
                .Include(m => m.MasterProduct)
                .Include(m => m.Receptions)
                    .ThenInclude(r => r.Source)
                    .ThenInclude(s => s.Shipper)
                .Include(m => m.Receptions)
                    .ThenInclude(r => r.Items)
                .Include(m => m.Payments)
                .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);

            if (manifest == null)
                throw new Exception("سردفتر یافت نشد.");

            // The driver pay date comes from the first payment with one of three tracking codes.
            // If none matches, DriverPayDate stays null.
            var driverPay = manifest.Payments.FirstOrDefault(p => p.TrackingCode == "Manifest_DriverPay_Cash" || p.TrackingCode == "Manifest_DriverPay_Transfer" || p.TrackingCode == "Manifest_DriverPay");

            // The plate falls back from the vehicle record to the temporary plate and then to an
            // empty string.
            var dto = new CreateCargoReceptionDto
            {
                LocationId = manifest.LocationId,
                ManifestCode = manifest.ManifestCode,
                Mode = manifest.Mode,
                CargoDate = manifest.CargoDate,
                DriverId = manifest.DriverId,
                DriverNameUI = manifest.Driver?.Person?.FullName,
                TemporaryDriverName = manifest.TemporaryDriverName,
                DriverIban = manifest.DriverIban,
                VehicleId = manifest.VehicleId,
                VehiclePlate = manifest.Vehicle?.PlateNumber ?? manifest.TemporaryVehiclePlate ?? "",
                FreightAmount = manifest.FreightAmount,
                DriverPayAmount = manifest.DriverPayAmount,
                DriverPayCashAmount = manifest.DriverPayCashAmount,
                DriverPayTransferAmount = manifest.DriverPayTransferAmount,
                DriverPayTransferBankAccountId = manifest.DriverPayTransferBankAccountId,
                LaborCost = manifest.LaborCost,
                UnloadingCost = manifest.UnloadingCost,
                TippingCost = manifest.TippingCost,
                FreightBankAccountId = manifest.FreightBankAccountId,
                FreightDescription = manifest.FreightDescription,
                DriverPayDate = driverPay?.TransactionDate,
                Description = manifest.Description,
                IsSettledInLegacy = manifest.IsSettledInLegacy,
                CreatedAt = manifest.CreatedAt,
                PrintCount = manifest.PrintCount,
                WaybillUrls = manifest.WaybillUrls,
                FreightUrls = manifest.FreightUrls,
                Items = new List<CreateCargoItemDto>()
            };

            // شناسه طرف مرکزی برای حالت حصر و یکپارچه
            if (manifest.Mode == ReceptionMode.Aggregated || manifest.Mode == ReceptionMode.UnifiedLegacy)
            {
                // There is no ordering, so the first reception is whichever one the query returns
                // first. With no receptions, all master fields keep their defaults.
                var firstReception = manifest.Receptions.FirstOrDefault();
                if (firstReception != null)
                {
                    dto.MasterSourceId = firstReception.SourceId;
                    dto.MasterSourceNameUI = firstReception.Source?.Title;
                    dto.TemporaryMasterShipperName = firstReception.TemporaryShipperName;
                    dto.MasterContractType = firstReception.ContractType;
                    dto.MasterProductId = manifest.MasterProductId;
                    dto.MasterProductNameUI = manifest.MasterProduct?.Name;
                }
            }

            

            // Every item copies its reception's source, shipper name and contract type, so the
            // reception grouping is flattened into one item list.
            foreach (var rc in manifest.Receptions)
            {
                foreach (var i in rc.Items)
                {
                    dto.Items.Add(new CreateCargoItemDto
                    {
                        Id = i.Id,
                        SourceId = rc.SourceId,
                        SourceNameUI = rc.Source?.Title,
                        TemporaryShipperName = rc.TemporaryShipperName,
                        ContractType = rc.ContractType,
                        ProductId = i.ProductId,
                        ProductName = i.ProductName,
                        Title = i.Title,
                        Quantity = i.Quantity,
                        Weight = i.Weight,
                        UnitPrice = i.UnitPrice,
                        LineTotal = i.LineTotal,
                        PackagingTypeId = i.PackagingTypeId,
                        PackagingWeight = i.PackagingWeight,
                        TrackingLog = i.TrackingLog,
                        IsSystemWeight = i.IsSystemFixedWeight,
                        IsSystemQuantity = i.IsSystemFixedQuantity
                     });
                }
            }

            return dto;
        }

        /// <summary>
        /// Rewrites the manifest's driver-pay and cost fields, recomputes the totals and marks the
        /// manifest as not yet synced to legacy.
        /// </summary>
        public async Task UpdateFreightAsync(int id, UpdateManifestFreightDto input, CancellationToken ct = default)
        {
            // Null permissions count as an empty list, so hasFullAccess is false.
            var permissions = _currentUserService.Permissions ?? new List<string>();
            bool hasFullAccess = permissions.Contains("Trading:CargoReceptions:Edit") || 
                                 permissions.Contains("Trading:ManifestFreight:Create") || 
                                 permissions.Contains("SuperAdmin");

            var manifest = await _dbContext.CargoManifests
                .AsSplitQuery()
                .Include(m => m.Driver)
                .ThenInclude(d => d.Person)
                .Include(m => m.Receptions)
                .ThenInclude(r => r.Items)
                .Include(m => m.Receptions)
                .ThenInclude(r => r.Source)
                .ThenInclude(s => s.Shipper)
                .Include(m => m.Payments)
                .FirstOrDefaultAsync(m => m.Id == id, ct);

            if (manifest == null) throw new Exception("سردفتر یافت نشد.");

            // Settled manifests are rejected before any field is changed.
            if (manifest.IsSettledInLegacy)
            {
                throw new Exception("صافی این سردفتر در سیستم حسابداری بسته شده و کرایه‌های آن قابل ویرایش نمی‌باشد.");
            }

            // Null inputs become 0, and amounts are rounded to whole units with Math.Round's
            // default to-even rule. For example, 1234.5 becomes 1234 and 1235.5 becomes 1236.
            manifest.DriverPayCashAmount = Math.Round(input.DriverPayCashAmount ?? 0, 0);
            manifest.DriverPayTransferAmount = Math.Round(input.DriverPayTransferAmount ?? 0, 0);
            // Without full access the stored bank account is kept. The driver name and FreightUrls
            // are also kept when the input is blank or null, but DriverIban is always overwritten,
            // even with null.
            if (hasFullAccess) manifest.DriverPayTransferBankAccountId = input.DriverPayTransferBankAccountId;
            if (!string.IsNullOrWhiteSpace(input.DriverName)) manifest.TemporaryDriverName = input.DriverName;
            manifest.DriverIban = input.DriverIban;
            if (input.FreightUrls != null) manifest.FreightUrls = input.FreightUrls;

            // Must run after both parts are rounded; for example, cash 3,000,000 plus transfer
            // 2,000,000 gives 5,000,000.
            manifest.DriverPayAmount = manifest.DriverPayCashAmount + manifest.DriverPayTransferAmount;

            manifest.LaborCost = Math.Round(input.LaborCost ?? 0, 0);
            manifest.UnloadingCost = Math.Round(input.UnloadingCost ?? 0, 0);
            manifest.TippingCost = Math.Round(input.TippingCost ?? 0, 0);
            manifest.FreightDescription = input.FreightDescription;

            // Depends on DriverPayAmount being set first; for example, 5,000,000 plus labor
            // 200,000, unloading 100,000 and tipping 50,000 gives 5,350,000.
            manifest.FreightAmount =
                manifest.DriverPayAmount +
                manifest.LaborCost +
                manifest.UnloadingCost +
                manifest.TippingCost;

            // Without full access the driver pay date is passed as null instead of the input
            // value.
            await SyncLocalPaymentsAsync(manifest, hasFullAccess ? input.DriverPayDate : null, ct);

            // Cleared on every freight edit; SyncReceptionToLegacyAsync sets it back to true after
            // a successful push.
            manifest.IsSyncedToLegacy = false;

            await _dbContext.SaveChangesAsync(ct);
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "FreightUpdated");
        }

        /// <summary>
        /// A missing setting defaults to true, so sync is on unless explicitly disabled. When
        /// disabled, the method returns without touching the sync flags.
        /// </summary>
        public async Task SyncReceptionToLegacyAsync(CargoManifest manifest, CancellationToken ct)
        {
            if (!await _settingService.GetValueAsync<bool>("CargoReception.EnableLegacySync", true, ct))
            {
                return;
            }

            await _legacyGateway.UpsertReceptionToLegacyAsync(manifest, ct);

            // The flags are set only after the gateway call returns, so if it throws,
            // IsSyncedToLegacy keeps its old value and nothing is saved.
            manifest.IsSyncedToLegacy = true;
            manifest.SyncedAt = TrueAppTime.TehranTime;
            // SaveChangesAsync writes every pending change in the shared context, not just these
            // two fields.
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogInformation("همگام‌سازی پذیرش بار با دیتابیس لگسی (دلفی) انجام شد.");
        }
    }
}
