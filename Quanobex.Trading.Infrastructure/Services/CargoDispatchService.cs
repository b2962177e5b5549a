/*
 * Cancels expired dispatch drafts and returns their reserved cargo to inventory, sends a dispatch
 * to the legacy system, and can take row locks on cargo items. All of these share one scoped
 * TradingDbContext, so any tracked change is committed by whichever SaveChangesAsync runs next.
 * The legacy sync reads a setting first, then builds a map from product id to legacy id, calls the
 * gateway, and only then marks the dispatch as synced.
 */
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
    /// Takes SQL Server update row locks on the given cargo item rows so that concurrent writers
    /// wait. The locks last until the enclosing transaction ends.
    /// </summary>
    private async Task LockCargoItemsAsync(IEnumerable<int> cargoItemIds, CancellationToken ct)
    {
        // Drops ids that are zero or negative, removes duplicates and sorts ascending, so callers
        // with overlapping sets lock rows in the same order; for example {5,0,3,5} becomes [3,5].
        var ids = cargoItemIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        // Returning early on no ids avoids sending an empty, invalid "IN ()" clause.
        if (!ids.Any()) return;

        // The ids are ints, so the joined text holds only digits and commas, such as "3,5".
        var idList = string.Join(",", ids);
        var sql = $"SELECT Id FROM [Trading].[CargoItems] WITH (UPDLOCK, ROWLOCK) WHERE Id IN ({idList})";
        await _dbContext.Database.ExecuteSqlRawAsync(sql, ct);
    }



    public async Task CancelExpiredDraftsAsync(CancellationToken ct = default)
    {
        var now = TrueAppTime.TehranTime;
        // A split query keeps the deep include chain from multiplying rows. Loading every
        // reception of the manifest, with its items, lets ReEvaluateStatus see the whole manifest.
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
                    // The requested quantity and weight go back to the cargo item first, so the
                    // manifest re-evaluates its status from the restored inventory.
                    item.CargoItem.IncreaseInventory(item.RequestedQuantity, item.RequestedWeight);
                    item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
            }
            draft.Status = CargoDispatchStatus.Canceled;
        }

        // A failed save is logged and not rethrown, so the notification is sent only after a
        // successful save.
        try
        {
            await _dbContext.SaveChangesAsync(ct);
            _logger.LogInformation("عملیات لغو خودکار پیش\u200Cنویس\u200Cهای منقضی با موفقیت انجام شد.");
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoDispatchDraftExpired");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان لغو خودکار پیش\u200Cنویس\u200Cهای ارسال بار منقضی شده.");
        }
    }

    public async Task SyncDispatchToLegacyAsync(CargoDispatch dispatch, CancellationToken ct)
    {
        // The setting is read with true as its default value.
        var _enableSync = await _baseSettingService.GetValueAsync<bool>("CargoDispatch.EnableLegacySync", true, ct);
        if (!_enableSync)
        {
            return;
        }

        // Every item must have its CargoItem loaded before this call.
        var productIds = dispatch.Items.Select(i => i.CargoItem.ProductId).Distinct().ToList();
        // Products with no matching row are left out of the map passed to the gateway.
        var productMapping = await _dbContext.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.LegacyId, ct);

        await _legacyGateway.UpsertDispatchToLegacyAsync(dispatch, productMapping, ct);

        // These flags are set only after the gateway returns normally. If the gateway throws,
        // nothing here is saved and the dispatch stays unsynced.
        dispatch.IsSyncedToLegacy = true;
        dispatch.SyncedAt = TrueAppTime.TehranTime;
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "همگام\u200Cسازی لگسی برای حواله {DispatchId} با موفقیت انجام شد. شناسه\u200Cهای دلفی نیز ذخیره شدند.",
            dispatch.Id);
    }
}
