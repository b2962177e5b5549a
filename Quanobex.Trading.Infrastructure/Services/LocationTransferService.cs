/*
 * Moves stock between locations through location transfers: receiving a sent transfer creates new
 * stock at the destination, and cancelling a draft returns its sent amounts to the source cargo
 * items. Each write first takes a per-transfer semaphore, then opens a database transaction and
 * loads the transfer with its items and cargo data. Where source stock changes, the cargo item
 * rows are locked before inventory is changed. After SaveChanges and Commit succeed, an
 * "InventoryUpdated" notification goes to all clients, so it is never sent for a failed write.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class LocationTransferService : ILocationTransferService
    {
        private readonly TradingDbContext _dbContext;
        private readonly ICurrentUserService _currentUserService;
        private readonly ISettingService _settingService;
        private readonly ITradingSettingsService _tradingSettingsService;
        private readonly ITradingLocationResolver _tradingLocationResolver;
        private readonly IAppNotificationService _appNotificationService;

        /// <summary>
        /// Static, so one semaphore per transfer id is shared by every instance of the service in
        /// this process. It orders writers on the same transfer here, while the database row locks
        /// cover concurrent work on the cargo items.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _transferLocks = new();

        public LocationTransferService(
            TradingDbContext dbContext,
            ICurrentUserService currentUserService,
            ISettingService settingService,
            ITradingSettingsService tradingSettingsService,
            ITradingLocationResolver tradingLocationResolver,
            IAppNotificationService appNotificationService)
        {
            _dbContext = dbContext;
            _currentUserService = currentUserService;
            _settingService = settingService;
            _tradingSettingsService = tradingSettingsService;
            _tradingLocationResolver = tradingLocationResolver;
            _appNotificationService = appNotificationService;
        }

        private async Task LockCargoItemsAsync(IEnumerable<int> cargoItemIds, CancellationToken ct)
        {
            // Drops non-positive ids and duplicates, then sorts them so every caller takes row
            // locks in the same order. For example, [7, 3, 7, 0] becomes "3,7".
            var sortedIds = cargoItemIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
            // With no ids, no query is sent.
            if (!sortedIds.Any()) return;
            var idsString = string.Join(",", sortedIds);
            // The list is built from int values only. UPDLOCK holds the rows until the surrounding
            // transaction ends, so callers must already have one open.
            var sql = $"SELECT Id FROM [Trading].[CargoItems] WITH (UPDLOCK, ROWLOCK) WHERE Id IN ({idsString})";
            await _dbContext.Database.ExecuteSqlRawAsync(sql, ct);
        }

        private async Task<string> GenerateTransferCodeAsync(CancellationToken ct)
        {
            var transferSettings = await _tradingSettingsService.GetLocationTransferSettingsAsync(ct);
            // Query filters are ignored, so codes of filtered-out transfers are also read when the
            // next daily code is generated.
            return await _dbContext.LocationTransfers
                .IgnoreQueryFilters()
                .Select(x => x.TransferCode)
                .GenerateNextDailyCodeAsync(6, transferSettings.CodeDigits, ct);
        }




        public async Task ReceiveTransferAsync(int id, ReceiveTransferDto input, CancellationToken ct = default)
        {
            input.Note = input.Note?.ToPersianString();
            var _lock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await _lock.WaitAsync(ct);
            try
            {
                using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

                // Query filters are turned off here, but deleted transfers are still excluded
                // explicitly.
                var transfer = await _dbContext.LocationTransfers
                    .IgnoreQueryFilters()
                    .AsSplitQuery()
                    .Include(t => t.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(ci => ci.Product)
                    .Include(t => t.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(ci => ci.CargoReception)
                                .ThenInclude(cr => cr.Source)
                    .Include(t => t.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(ci => ci.CargoReception)
                                .ThenInclude(cr => cr.Manifest)
                    .FirstOrDefaultAsync(t => t.Id == id && !t.IsDeleted, ct);

                // A missing transfer and one that is not in Sent status give the same error.
                if (transfer == null || transfer.Status != LocationTransferStatus.Sent)
                    throw new Exception("سند نامعتبر است.");

                // The user needs the destination among their active locations. An active id of -1
                // grants access to any destination.
                if (!_currentUserService.ActiveLocationIds.Contains(transfer.DestinationLocationId) && !_currentUserService.ActiveLocationIds.Contains(-1))
                    throw new Exception("عدم دسترسی به شعبه مقصد.");

                // A line left out of the input was never received, which is a discrepancy too.
                bool hasDiscrepancy = transfer.Items.Any(t => !input.Items.Any(i => i.Id == t.Id));

                // The new manifest's cargo date comes only from the first item's original
                // manifest, falling back to that manifest's CreatedAt, or null when there is none.
                var originalManifest = transfer.Items.FirstOrDefault()?.CargoItem?.CargoReception?.Manifest;
                var originalCargoDate = originalManifest?.CargoDate ?? originalManifest?.CreatedAt;

                // Lines are grouped by the shipper and contract of the reception they were sent from.
                var manifestGroups = input.Items
                    .Where(i => transfer.Items.Any(t => t.Id == i.Id))
                    .GroupBy(i =>
                    {
                        // First cannot fail here because the Where above keeps only input ids that
                        // exist on the transfer. The anonymous-type key groups by value, so lines
                        // from receptions with the same source, temporary name and contract share
                        // one new reception.
                        var reception = transfer.Items.First(t => t.Id == i.Id).CargoItem.CargoReception;
                        return new { reception.SourceId, TempName = reception.TemporaryShipperName, Contract = reception.ContractType };
                    }).ToList();

                var cargoReceptionSettings = await _tradingSettingsService.GetCargoReceptionSettingsAsync(ct);
                // The manifest code is read across all manifests, with query filters ignored,
                // using the cargo reception code-digit setting.
                var manifestCode = await _dbContext.CargoManifests
                    .IgnoreQueryFilters()
                    .Select(x => x.ManifestCode)
                    .GenerateNextDailyCodeAsync(7, cargoReceptionSettings.CodeDigits, ct);

                var newManifest = new CargoManifest
                {
                    LocationId = transfer.DestinationLocationId,
                    LocationTransferId = transfer.Id,
                    Mode = ReceptionMode.Itemized,
                    ManifestCode = manifestCode,
                    DriverId = transfer.DriverId,
                    VehicleId = transfer.VehicleId,
                    Description = $"دریافت انتقال انبار به انبار - شماره {transfer.TransferCode} - {input.Note}",
                    CreatedAt = TrueAppTime.TehranTime,
                    CargoDate = originalCargoDate,
                    IsSyncedToLegacy = true,
                    SyncedAt = TrueAppTime.TehranTime
                };

                foreach (var group in manifestGroups)
                {
                    var newReception = new CargoReception
                    {
                        SourceId = group.Key.SourceId,
                        TemporaryShipperName = group.Key.TempName,
                        ContractType = group.Key.Contract
                    };

                    foreach (var dtoItem in group)
                    {
                        var transferItem = transfer.Items.FirstOrDefault(i => i.Id == dtoItem.Id);
                        if (transferItem == null) continue;

                        // A null received amount is stored as zero, so it counts as a discrepancy
                        // against any non-zero sent amount.
                        transferItem.ReceivedQuantity = dtoItem.ReceivedQuantity ?? 0;
                        transferItem.ReceivedWeight = dtoItem.ReceivedWeight ?? 0;

                        if (transferItem.ReceivedQuantity != transferItem.SentQuantity ||
                            transferItem.ReceivedWeight != transferItem.SentWeight)
                        {
                            hasDiscrepancy = true;
                        }

                        // Only lines with a positive received quantity or weight create stock. For
                        // example, received 0 and 0 adds no cargo item, but the line is still
                        // marked received.
                        if ((transferItem.ReceivedQuantity ?? 0) > 0 || (transferItem.ReceivedWeight ?? 0) > 0)
                        {
                            // The new cargo item starts with Remain equal to the received amounts
                            // and copies pricing and control settings from the source item.
                            var newCargoItem = new CargoItem
                            {
                                LocationId = transfer.DestinationLocationId,
                                ProductId = transferItem.CargoItem.ProductId,
                                ProductName = transferItem.CargoItem.ProductName,
                                Title = transferItem.CargoItem.Title,
                                Quantity = transferItem.ReceivedQuantity.Value,
                                RemainQuantity = transferItem.ReceivedQuantity.Value,
                                Weight = transferItem.ReceivedWeight.Value,
                                RemainWeight = transferItem.ReceivedWeight.Value,
                                UnitPrice = transferItem.CargoItem.UnitPrice,
                                PackagingTypeId = transferItem.CargoItem.PackagingTypeId,
                                PackagingWeight = transferItem.CargoItem.PackagingWeight,
                                LegacyBarnamehId = transferItem.CargoItem.LegacyBarnamehId,
                                CategoryPricesJson = transferItem.CargoItem.CategoryPricesJson,
                                MinPrice = transferItem.CargoItem.MinPrice,
                                MaxPrice = transferItem.CargoItem.MaxPrice,
                                DefaultPrice = transferItem.CargoItem.DefaultPrice,
                                ControlMethod = transferItem.CargoItem.ControlMethod,
                            };

                            newReception.Items.Add(newCargoItem);
                            // Links the transfer line to the stock it produced at the destination.
                            transferItem.NewCargoItem = newCargoItem;
                        }
                    }

                    // Receptions that produced no cargo item are left out. The manifest itself is
                    // always added, even when it has no receptions.
                    if (newReception.Items.Any())
                    {
                        newManifest.Receptions.Add(newReception);
                    }
                }

                _dbContext.CargoManifests.Add(newManifest);

                // The status is set from the flag, which is true if any line was left out of the
                // input or differs in quantity or weight.
                transfer.Status = hasDiscrepancy
                    ? LocationTransferStatus.ReceivedWithDiscrepancy
                    : LocationTransferStatus.Received;

                // There is no explicit rollback. If saving fails, the using declaration disposes
                // the uncommitted transaction, which rolls it back.
                await _dbContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferReceived");
            }
            finally
            {
                // Released in finally so a failed receive does not block later writes on this
                // transfer.
                _lock.Release();
            }
        }

        public async Task CancelDraftAsync(int id, CancellationToken ct = default)
        {
            var _lock = _transferLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await _lock.WaitAsync(ct);
            try
            {
                using var transaction = await _dbContext.Database.BeginTransactionAsync(ct);

                // Receptions and their items are loaded so that ReEvaluateStatus can see each
                // manifest's full contents.
                var transfer = await _dbContext.LocationTransfers
                    .AsSplitQuery()
                    .Include(t => t.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(ci => ci.CargoReception)
                                .ThenInclude(cr => cr.Manifest)
                                    .ThenInclude(m => m.Receptions)
                                        .ThenInclude(r => r.Items)
                    .FirstOrDefaultAsync(t => t.Id == id, ct);

                // Any transfer that is not a draft, and any unknown id, leaves this method without
                // changes or an error.
                if (transfer != null && transfer.Status == LocationTransferStatus.Draft)
                {
                    var cargoItemIds = transfer.Items.Select(i => i.CargoItemId).ToList();
                    // The rows are locked before their stock is increased, so concurrent readers
                    // of remaining stock wait for this transaction.
                    await LockCargoItemsAsync(cargoItemIds, ct);

                    foreach (var item in transfer.Items)
                    {
                        // Each line returns its full sent quantity and weight to the source cargo
                        // item. The manifest status is then derived again from the changed stock.
                        item.CargoItem.IncreaseInventory(item.SentQuantity, item.SentWeight);
                        item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                    }

                    transfer.Status = LocationTransferStatus.Canceled;

                    try
                    {
                        await _dbContext.SaveChangesAsync(ct);
                        await transaction.CommitAsync(ct);

                        await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferDraftCanceled");
                    }
                    catch
                    {
                        await transaction.RollbackAsync(ct);
                        throw;
                    }
                }
            }
            finally
            {
                // Released in finally so a failed or cancelled call does not block later edits of
                // this transfer.
                _lock.Release();
            }
        }
    }
}
