using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoDispatchService : ICargoDispatchService
{
    private readonly TradingDbContext _dbContext;
    private readonly ITradingSettingsService _settingsService;
    private readonly ISettingService _baseSettingService;
    private readonly ILegacyConnectionFactory _legacyConnectionFactory;
    private readonly ILogger<CargoDispatchService> _logger;
    private readonly IEventPublisher _eventPublisher;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILegacyTradingGateway _legacyGateway;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITradingLocationResolver _tradingLocationResolver;

    public CargoDispatchService(
        TradingDbContext dbContext,
        ITradingSettingsService settingsService,
        ISettingService baseSettingService,
        ILegacyConnectionFactory legacyConnectionFactory,
        ILogger<CargoDispatchService> logger,
        IEventPublisher eventPublisher,
        IAppNotificationService appNotificationService,
        ILegacyTradingGateway legacyGateway,
        ICurrentUserService currentUserService,
        ITradingLocationResolver tradingLocationResolver)
    {
        _dbContext = dbContext;
        _settingsService = settingsService;
        _baseSettingService = baseSettingService;
        _legacyConnectionFactory = legacyConnectionFactory;
        _logger = logger;
        _eventPublisher = eventPublisher;
        _appNotificationService = appNotificationService;
        _legacyGateway = legacyGateway;
        _currentUserService = currentUserService;
        _tradingLocationResolver = tradingLocationResolver;
    }

    /// <summary>
    /// Takes SQL Server update locks on the given cargo rows so that concurrent creates or edits
    /// touching the same stock wait until this transaction ends. Ids of zero or below are dropped,
    /// so a SourceCargoItemId of 0 adds no lock. An empty list returns without touching the
    /// database.
    /// </summary>
    private async Task LockCargoItemsAsync(IEnumerable<int> cargoItemIds, CancellationToken ct)
    {
        // Sorting the ids means every caller locks rows in the same order, so two requests sharing
        // items queue up instead of deadlocking. Duplicates are removed so the IN list stays
        // short.
        var ids = cargoItemIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        if (!ids.Any()) return;

        // The ids are ints that have already been filtered, so joining them into the SQL text
        // yields only digits and commas. Example: ids 7, 3, 7 become "3,7".
        var idList = string.Join(",", ids);
        var sql = $"SELECT Id FROM [Trading].[CargoItems] WITH (UPDLOCK, ROWLOCK) WHERE Id IN ({idList})";
        await _dbContext.Database.ExecuteSqlRawAsync(sql, ct);
    }

    public async Task<object> CreateDraftAsync(CreateDispatchDraftDto input, CancellationToken ct = default)
    {
        var now = TrueAppTime.TehranTime;
        var items = new List<(CargoItem cargo, decimal requestedWeight)>();
        var itemIds = input.Items.Select(i => i.CargoItemId).ToList();

        // The lock has to come before the cargo rows are read, so that RemainingWeight cannot
        // change between the checks below and the save.
        await LockCargoItemsAsync(itemIds.Append(input.SourceCargoItemId), ct);

        var cargoItemsData = await _dbContext.CargoItems
            .Include(x => x.Product)
            .Include(x => x.CargoReception!).ThenInclude(y => y.Manifest!).ThenInclude(z => z.Location)
            .Include(x => x.CargoReception!).ThenInclude(y => y.Trace)
            .Where(x => itemIds.Contains(x.Id))
            .ToListAsync(ct);

        bool isFromTransfer = false;
        foreach (var itemReq in input.Items)
        {
            var cargo = cargoItemsData.FirstOrDefault(x => x.Id == itemReq.CargoItemId);
            if (cargo == null) throw new NotFoundException("CargoItem", itemReq.CargoItemId);
            if (cargo.IsBlocked) throw new BusinessRuleException("بار انتخاب شده مسدود است.");
            if (cargo.CargoReception?.Manifest == null) throw new BusinessRuleException("مانیفست بار مشخص نیست.");
            if (cargo.CargoReception.Manifest.Status != ManifestStatus.Finalized) throw new BusinessRuleException("فقط از روی بار قطعی می\u200Cتوان حواله ثبت کرد.");
            if (cargo.CargoReception.Manifest.InventoryMode != ManifestInventoryMode.Classic) throw new BusinessRuleException("بار موجودی مانیفست ترنزیت را نمی\u200Cتواند ارائه دهد. لطفا ابتدا مانیفست را با روش کلاسیک تسویه نمایید.");
            // A quantity of zero or below means the whole remaining weight. Example: Quantity 0
            // with RemainingWeight 1200 requests 1200.
            decimal weight = itemReq.Quantity > 0 ? itemReq.Quantity : cargo.RemainingWeight;
            // Only system-interface calls may request more than the remaining weight. Any other
            // caller is rejected here.
            if (weight > cargo.RemainingWeight && !ApplicationOperationContext.IsSystemInterface) throw new BusinessRuleException($"وزن تقاضا ({weight}) از مانده عرضه ({cargo.RemainingWeight}) بیشتر است.");
            // The created item is discarded, so this branch only runs the factory's own checks.
            // The weight that is stored comes from items, not from this call.
            if (itemReq.Quantity > cargo.RemainingWeight && ApplicationOperationContext.IsSystemInterface) CargoDispatchItem.Create(0, cargo.Id, cargo.RemainingWeight, itemReq.SalePrice);
            else CargoDispatchItem.Create(0, cargo.Id, weight, itemReq.SalePrice);
            items.Add((cargo, weight));
        }
        if (items.Count == 0) throw new BusinessRuleException("ردیف معتبر برای ثبت حواله وجود ندارد.");

        // The transfer rules below read only the first item's trace and product. The other items
        // are assumed to share them.
        var cargo0 = items[0].cargo;
        if (cargo0.Trace?.TransferId != null)
        {
            isFromTransfer = true;
            var transfer = await _dbContext.CargoTransfers
                .Include(t => t.SourceManifest).ThenInclude(m => m!.PlotManifests)
                .FirstOrDefaultAsync(t => t.Id == cargo0.Trace.TransferId.Value, ct)
                ?? throw new BusinessRuleException("رکورد انتقال مرتبط یافت نشد.");
            if (!transfer.AllowSell && !ApplicationOperationContext.IsSystemInterface) throw new BusinessRuleException("این انتقال جهت فروش تایید نشده است.");
            // This check runs only when a source item is given and the transfer's source manifest
            // has a plot entry. Any other case passes.
            if (input.SourceCargoItemId != 0 && transfer.SourceManifest?.PlotManifests?.FirstOrDefault() is { } plot && input.SourceCargoItemId != plot.CargoItemId) throw new BusinessRuleException("بار پاکسازی کانتینری با بار انتخابی تطابقی ندارد.");
        }

        // The per-item checks only reject weight above RemainingWeight, so a zero total has to be
        // caught here. Example: two items at 0 RemainingWeight both resolve to 0.
        var totalWeight = items.Sum(x => x.requestedWeight);
        if (totalWeight <= 0) throw new BusinessRuleException("مجموع وزن تقاضا نمی\u200Cتواند صفر باشد.");

        // From this point on, every exception, business rule failures included, is turned into an
        // { error } object instead of being thrown. The validation failures above still throw.
        try
        {
            // A LocationId of 0 means the request falls back to the resolver's current location.
            var effectiveLocationId = input.LocationId != 0 ? input.LocationId : C.Str(_tradingLocationResolver.GetEffectiveLocation()?.Id);
            var dispatchData = new DispatchData
            {
                DispatchType = input.DispatchType.ToString(),
                LocationId = effectiveLocationId,
                TransferType = cargo0.Trace?.TransferType ?? "0",
                FromBuyerId = input.FromBuyerId,
                ToLocationId = input.ToLocationId,
                TransitionBuyerId = input.TransitionBuyerId,
                CarNo = input.CarNo,
                NoteId = input.NoteId,
                SourceCargoItemId = input.SourceCargoItemId,
                ExpireAt = TrueAppTime.TehranTime.AddDays(await _baseSettingService.GetValueAsync<int>("CargoDispatch.DraftExpirationDays", 3, ct))
            };
            // These bit flags are combined into VariationType and passed to the legacy gateway.
            // Each override flag swaps a blocking bit for VariationAllowed.
            const int VariationAllowed = 0x00000020;
            const int VariationExceeded = 0x00000040;
            const int VariationSourceExceeded = 0x00000100;
            const int VariationCargoCatIDOch = 0x00000200;

            foreach (var (cargoItem, weight) in items)
            {
                int itemVariation = 0;
                // Only non-cancelled dispatches created in the current calendar year count as
                // earlier dispatches. Dispatches from the previous year are ignored even for the
                // same cargo item.
                var pastDispatches = await _dbContext.CargoDispatches
                    .AsNoTracking()
                    .Include(d => d.Items)
                    .Where(d => d.Items.Any(i => i.CargoItemId == cargoItem.Id) && d.Status != CargoDispatchStatus.Cancelled && d.CreatedAt.Year == now.Year)
                    .ToListAsync(ct);

                bool alreadyDispatched = pastDispatches.Any();
                decimal dispatchedWeight = pastDispatches.SelectMany(d => d.Items).Where(i => i.CargoItemId == cargoItem.Id).Sum(i => i.RequestedWeight);

                if (alreadyDispatched)
                    itemVariation |= ApplicationOperationContext.CargoDispatch_PastDispatchOverride ? VariationAllowed : VariationSourceExceeded;
                // The limit is InitialWeight, not RemainingWeight. Example: InitialWeight 1000,
                // 700 already dispatched this year and a 400 request gives 1100, which sets the
                // exceeded bits.
                if ((dispatchedWeight + weight) > cargoItem.InitialWeight)
                    itemVariation |= ApplicationOperationContext.CargoDispatch_AllowExceededQtyOverride ? VariationExceeded : VariationSourceExceeded | VariationExceeded;

                var reception = cargoItem.CargoReception!;
                if (reception.Manifest!.Type == ManifestType.StockToHarbor)
                    itemVariation |= ApplicationOperationContext.CargoDispatch_ManifestTypeOverride ? VariationAllowed : VariationSourceExceeded | VariationCargoCatIDOch;
                if (reception.SourceLocationId != effectiveLocationId)
                    itemVariation |= ApplicationOperationContext.CargoDispatch_LocationOverride ? VariationAllowed : VariationSourceExceeded | VariationCargoCatIDOch;

                var subject = new DispatchData
                {
                    LocationId = effectiveLocationId,
                    ProductId = cargoItem.ProductId,
                    Weight = weight,
                    AlreadyDispatched = alreadyDispatched,
                    ManifestType = reception.Manifest.Type,
                    TransferType = dispatchData.TransferType,
                    VariationType = itemVariation
                };
                var isValid = await _legacyGateway.ValidateTafsiliVariationAsync(subject, ct);
                // The gateway's verdict blocks the dispatch only when no variation bit is set.
                // Once any bit is set, the item goes through with the flag recorded in
                // VariationType.
                if (itemVariation == 0 && !isValid) throw new BusinessRuleException($"حواله مورد نظر با منطقه تفصیل همسطح نمی\u200Cباشد: product {cargoItem.ProductId}, totalWeight {weight}");
                // Bits from all items are OR-ed into the dispatch, so one flagged item marks the
                // whole dispatch.
                dispatchData.VariationType |= itemVariation;
            }
            var dispatch = CargoDispatch.Create(input.SourcePlateNumber, input.Note, 0, cargo0.Product!.CargoType!, dispatchData);
            // For SourceType 1, the sold weight is set to the whole total at creation.
            if (cargo0.Product?.SourceType == 1) dispatch.SoldWeight = totalWeight;
            foreach (var (cargoItem, weight) in items) dispatch.AddItem(weight, item => item.CargoItemId = cargoItem.Id);
            await _dbContext.CargoDispatches.AddAsync(dispatch, ct);
            // The dispatch has to be saved before the notification so that Id and DispatchNumber
            // are filled in for the payload.
            await _dbContext.SaveChangesAsync(ct);
            // A failed notification is logged and swallowed, so the dispatch that was already
            // saved still comes back as created.
            try { await _appNotificationService.SendToGroupAsync("CarBarOperators", "NewCarBarDispatch", "NewCarBarDispatch", System.Text.Json.JsonSerializer.Serialize(new { id = dispatch.Id, notificationId = dispatch.DispatchNumber }), severity: NotificationSeverity.Info); }
            catch (Exception ex) { _logger.LogError(ex, "ارسال اعلان حواله جدید با خطا مواجه شد."); }
            return new { dispatch.Id, dispatch.DispatchNumber, dispatch.ExternalOrderNumber };
        }
        catch (Exception ex)
        {
            var exceptionBuilder = new System.Text.StringBuilder();
            exceptionBuilder.AppendLine(ex.Message);

            var inner = ex.InnerException;
            while (inner != null)
            {
                exceptionBuilder.AppendLine(inner.Message);
                inner = inner.InnerException;
            }
            return new { error = exceptionBuilder.ToString() };
        }
    }

    public async Task<object> UpdateDraftAsync(int id, CreateDispatchDraftDto input, CancellationToken ct = default)
    {
        var dispatch = await _dbContext.CargoDispatches
            .Include(d => d.Items)
                .ThenInclude(i => i.CargoItem!).ThenInclude(ci => ci.CargoReception!).ThenInclude(cr => cr.Manifest)
            .FirstOrDefaultAsync(d => d.Id == id, ct)
            ?? throw new NotFoundException("CargoDispatch", id);

        if (dispatch.Status != CargoDispatchStatus.Draft)
            throw new BusinessRuleException("فقط حواله\u200Cهای با وضعیت پیش\u200Cنویس قابل ویرایش هستند.");

        var now = TrueAppTime.TehranTime;
        var newItems = new List<(CargoItem cargo, decimal requestedWeight)>();
        // ToDictionary throws if the draft holds two items for the same cargo item.
        var oldItemWeights = dispatch.Items.ToDictionary(i => i.CargoItemId, i => i.RequestedWeight);
        var oldItemIds = dispatch.Items.Select(i => i.CargoItemId).ToList();
        var newItemIds = input.Items.Select(i => i.CargoItemId).ToList();

        // Old and new items are both locked, since editing can touch stock on either side.
        await LockCargoItemsAsync(oldItemIds.Concat(newItemIds).Append(input.SourceCargoItemId), ct);

        try
        {
            var effectiveLocationId = input.LocationId != 0 ? input.LocationId : C.Str(_tradingLocationResolver.GetEffectiveLocation()?.Id);
            var dispatchData = new DispatchData
            {
                DispatchType = input.DispatchType.ToString(),
                LocationId = effectiveLocationId,
                TransferType = dispatch.TransferType,
                FromBuyerId = input.FromBuyerId,
                ToLocationId = input.ToLocationId,
                TransitionBuyerId = input.TransitionBuyerId,
                CarNo = input.CarNo,
                NoteId = input.NoteId,
                SourceCargoItemId = input.SourceCargoItemId,
                ExpireAt = TrueAppTime.TehranTime.AddDays(await _baseSettingService.GetValueAsync<int>("CargoDispatch.DraftExpirationDays", 3, ct))
            };

            foreach (var itemReq in input.Items)
            {
                var cargo = await _dbContext.CargoItems
                    .Include(x => x.Product)
                    .Include(x => x.CargoReception!).ThenInclude(y => y.Manifest)
                    .Include(x => x.CargoReception!.FromBuyer)
                    .Include(x => x.CargoReception!.Driver)
                    .Include(x => x.CargoReception!.Note)
                    .FirstOrDefaultAsync(x => x.Id == itemReq.CargoItemId, ct)
                    ?? throw new NotFoundException("CargoItem", itemReq.CargoItemId);

                if (cargo.IsBlocked)
                    throw new BusinessRuleException($"بار با شناسه {cargo.Id} مسدود است.");
                if (cargo.CargoReception?.Manifest == null)
                    throw new BusinessRuleException("مانیفست بار مشخص نیست.");
                if (cargo.CargoReception.Manifest.Status != ManifestStatus.Finalized)
                    throw new BusinessRuleException("فقط از روی بار قطعی می\u200Cتوان حواله ثبت کرد.");
                if (cargo.CargoReception.Manifest.InventoryMode != ManifestInventoryMode.Classic)
                    throw new BusinessRuleException("بار موجودی مانیفست ترنزیت را نمی\u200Cتواند ارائه دهد. لطفا ابتدا مانیفست را با روش کلاسیک تسویه نمایید.");

                decimal weight = itemReq.Quantity > 0 ? itemReq.Quantity : cargo.RemainingWeight;
                if (weight > cargo.RemainingWeight && !ApplicationOperationContext.IsSystemInterface)
                    throw new BusinessRuleException($"وزن تقاضا ({weight}) از مانده عرضه ({cargo.RemainingWeight}) بیشتر است.");

                // The weight this draft reserved earlier is given back to the cargo's tracked
                // entity before the item is rebuilt. Only weights that were already on the draft
                // are added back.
                if (oldItemWeights.TryGetValue(cargo.Id, out decimal oldWeight))
                {
                    cargo.IncreaseInventory(oldWeight, null);
                }

                CargoDispatchItem item;
                // The item built here is never attached. The item that persists is the one made by
                // UpdateItem or AddItem below.
                if (itemReq.Quantity > cargo.RemainingWeight && ApplicationOperationContext.IsSystemInterface)
                    item = CargoDispatchItem.Create(0, cargo.Id, cargo.RemainingWeight, itemReq.SalePrice);
                else
                    item = CargoDispatchItem.Create(0, cargo.Id, weight, itemReq.SalePrice);

                newItems.Add((cargo, weight));
            }

            if (newItems.Count == 0) throw new BusinessRuleException("ردیف معتبر برای ثبت حواله وجود ندارد.");
            var cargo0 = newItems[0].cargo;
            bool isFromTransfer = false;

            if (cargo0.Trace?.TransferId != null)
            {
                isFromTransfer = true;
                var transfer = await _dbContext.CargoTransfers
                    .Include(t => t.SourceManifest).ThenInclude(m => m!.PlotManifests)
                    .FirstOrDefaultAsync(t => t.Id == cargo0.Trace.TransferId.Value, ct)
                    ?? throw new BusinessRuleException("رکورد انتقال مرتبط یافت نشد.");
                if (!transfer.AllowSell && !ApplicationOperationContext.IsSystemInterface)
                    throw new BusinessRuleException("این انتقال جهت فروش تایید نشده است.");
                if (input.SourceCargoItemId != 0 && transfer.SourceManifest?.PlotManifests?.FirstOrDefault() is { } plot && input.SourceCargoItemId != plot.CargoItemId)
                    throw new BusinessRuleException("بار پاکسازی کانتینری با بار انتخابی تطابقی ندارد.");
            }

            var totalWeight = newItems.Sum(x => x.requestedWeight);
            if (totalWeight <= 0) throw new BusinessRuleException("مجموع وزن تقاضا نمی\u200Cتواند صفر باشد.");

            const int VariationAllowed = 0x00000020;
            const int VariationExceeded = 0x00000040;
            const int VariationSourceExceeded = 0x00000100;
            const int VariationCargoCatIDOch = 0x00000200;

            foreach (var (cargoItem, weight) in newItems)
            {
                int itemVariation = 0;

                var pastDispatches = await _dbContext.CargoDispatches
                    .AsNoTracking()
                    .Include(d => d.Items)
                    .Where(d => d.Id != dispatch.Id && d.Items.Any(i => i.CargoItemId == cargoItem.Id) && d.Status != CargoDispatchStatus.Cancelled && d.CreatedAt.Year == now.Year)
                    .ToListAsync(ct);

                bool alreadyDispatched = pastDispatches.Any();
                decimal dispatchedWeight = pastDispatches.SelectMany(d => d.Items).Where(i => i.CargoItemId == cargoItem.Id).Sum(i => i.RequestedWeight);

                if (alreadyDispatched) itemVariation |= ApplicationOperationContext.CargoDispatch_PastDispatchOverride ? VariationAllowed : VariationSourceExceeded;
                if ((dispatchedWeight + weight) > cargoItem.InitialWeight) itemVariation |= ApplicationOperationContext.CargoDispatch_AllowExceededQtyOverride ? VariationExceeded : VariationSourceExceeded | VariationExceeded;

                var reception = cargoItem.CargoReception!;
                if (reception.Manifest!.Type == ManifestType.StockToHarbor) itemVariation |= ApplicationOperationContext.CargoDispatch_ManifestTypeOverride ? VariationAllowed : VariationSourceExceeded | VariationCargoCatIDOch;
                if (reception.SourceLocationId != effectiveLocationId) itemVariation |= ApplicationOperationContext.CargoDispatch_LocationOverride ? VariationAllowed : VariationSourceExceeded | VariationCargoCatIDOch;

                var subject = new DispatchData
                {
                    LocationId = effectiveLocationId,
                    ProductId = cargoItem.ProductId,
                    Weight = weight,
                    AlreadyDispatched = alreadyDispatched,
                    ManifestType = reception.Manifest.Type,
                    TransferType = dispatchData.TransferType,
                    VariationType = itemVariation
                };

                var isValid = await _legacyGateway.ValidateTafsiliVariationAsync(subject, ct);
                if (itemVariation == 0 && !isValid) throw new BusinessRuleException($"حواله مورد نظر با منطقه تفصیل همسطح نمی\u200Cباشد: product {cargoItem.ProductId}, totalWeight {weight}");
                dispatchData.VariationType |= itemVariation;
            }

            dispatch.Update(input.SourcePlateNumber, input.Note, 0, cargo0.Product!.CargoType!, dispatchData, _currentUserService.UserId ?? 0);
            if (cargo0.Product?.SourceType == 1) dispatch.SoldWeight = totalWeight;

            // Items whose cargo is no longer requested are removed, and a deletion event is
            // published for each one. ToList takes a snapshot so the collection can be changed
            // while looping.
            foreach (var entry in dispatch.Items.Where(i => !newItemIds.Contains(i.CargoItemId)).ToList())
            {
                await _eventPublisher.Publish(new DispatchItemDeletedEvent(entry.Id));
                dispatch.RemoveItem(entry);
            }

            foreach (var (cargoItem, weight) in newItems)
            {
                // A cargo item that already exists is updated in place so it keeps its row. New
                // cargo items are added.
                if (oldItemWeights.TryGetValue(cargoItem.Id, out decimal oldWeight)) dispatch.UpdateItem(cargoItem.Id, weight, item => item.CargoItemId = cargoItem.Id);
                else dispatch.AddItem(weight, item => item.CargoItemId = cargoItem.Id);
            }

            var weights = dispatch.Items.ToDictionary(i => i.CargoItemId, i => i.RequestedWeight);
            await _dbContext.SaveChangesAsync(ct);
            try { await _appNotificationService.SendToGroupAsync("CarBarOperators", "EditCarBarDispatch", "EditCarBarDispatch", System.Text.Json.JsonSerializer.Serialize(new { id = dispatch.Id, notificationId = dispatch.DispatchNumber }), severity: NotificationSeverity.Info); }
            catch (Exception ex) { _logger.LogError(ex, "ارسال اعلان ویرایش حواله با خطا مواجه شد."); }
            return new { dispatch.Id, dispatch.DispatchNumber };
        }
        catch (System.Exception ex)
        {
            var exceptionBuilder = new System.Text.StringBuilder();
            exceptionBuilder.AppendLine(ex.Message);

            var inner = ex.InnerException;
            while (inner != null)
            {
                exceptionBuilder.AppendLine(inner.Message);
                inner = inner.InnerException;
            }

            return new { error = exceptionBuilder.ToString() };
        }
    }

    /// <summary>
    /// Releases the stock held by drafts whose ExpireAt has passed and marks those drafts
    /// Cancelled. Drafts with no ExpireAt never expire.
    /// </summary>
    public async Task CancelExpiredDraftsAsync(CancellationToken ct = default)
    {
        var now = TrueAppTime.TehranTime;
        // Split queries keep the deep include chain, which runs down to the manifest's receptions
        // and their items, from producing one very wide joined result.
        var expiredDrafts = await _dbContext.CargoDispatches
            .AsSplitQuery()
            .Include(d => d.Items)
                .ThenInclude(i => i.CargoItem!).ThenInclude(ci => ci.CargoReception!).ThenInclude(cr => cr.Manifest!).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
            .Where(d => d.Status == CargoDispatchStatus.Draft && d.ExpireAt != null && d.ExpireAt <= now)
            .ToListAsync(ct);

        if (!expiredDrafts.Any()) return;

        _logger.LogInformation("تعداد {Count} پیش\u200Cنویس ارسال بار منقضی شده یافت شد و در حال لغو می\u200Cباشند.", expiredDrafts.Count);

        foreach (var draft in expiredDrafts)
        {
            foreach (var item in draft.Items)
            {
                if (item.CargoItem != null)
                {
                    // The quantity and weight held by each item go back to its cargo item. The
                    // manifest status is then evaluated again, because it may depend on stock that
                    // has just been restored.
                    item.CargoItem.IncreaseInventory(item.RequestedQuantity, item.RequestedWeight);
                    item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
            }
            draft.Status = CargoDispatchStatus.Cancelled;
        }

        try
        {
            // Everything is saved in one go, so a failure leaves every draft unchanged. The
            // failure is only logged and the call returns normally.
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogInformation("عملیات لغو خودکار پیش\u200Cنویس\u200Cهای منقضی با موفقیت انجام شد.");
            // The notification is sent only after the save succeeds.
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftExpired");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان لغو خودکار پیش\u200Cنویس\u200Cهای ارسال بار منقضی شده.");
        }
    }

    public async Task SyncDispatchToLegacyAsync(CargoDispatch dispatch, CancellationToken ct)
    {
        // Syncing is enabled by default when the setting is missing.
        var _enableSync = await _baseSettingService.GetValueAsync<bool>("CargoDispatch.EnableLegacySync", true, ct);
        if (!_enableSync)
        {
            return;
        }

        // Each item has to have its CargoItem loaded. A product with no entry in the mapping is
        // left out of the dictionary passed on.
        var productIds = dispatch.Items.Select(i => i.CargoItem.ProductId).Distinct().ToList();
        var productMapping = await _dbContext.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.LegacyId, ct);

        await _legacyGateway.UpsertDispatchToLegacyAsync(dispatch, productMapping, ct);

        // The entity is marked synced only after the gateway call returns, so if that call throws,
        // the flag stays as it was and the dispatch can be tried again.
        dispatch.IsSyncedToLegacy = true;
        dispatch.SyncedAt = TrueAppTime.TehranTime;
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "همگام\u200Cسازی لگسی برای حواله {DispatchId} با موفقیت انجام شد. شناسه\u200Cهای دلفی نیز ذخیره شدند.",
            dispatch.Id);
    }
}
