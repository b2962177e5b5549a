/*
 * Builds inventory list rows from cargo items and deletes single cargo items that have had no
 * movement. Mapping reads reception, manifest and shipper details from each item's loaded
 * navigations and fetches product legacy ids in one query. Deletion loads the item together with
 * its reception, the reception's items, the manifest and the manifest's receptions. It rejects
 * settled or moved items, queues a legacy deletion when one applies, and removes the item plus any
 * reception left empty. It then flags the manifest for re-sync and re-evaluates its status before
 * a single save, and broadcasts an update only after that save succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Infrastructure.Services;
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoInventoryService : ICargoInventoryService
{
    /// <summary>
    /// Dependencies are supplied only through the constructor and never reassigned.
    /// </summary>
    private readonly TradingDbContext _dbContext;
    private readonly IEventPublisher _eventPublisher;
    private readonly ITradingSettingsService _settingsService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly IGlobalSettingService _globalSettingService;
    private readonly ILogger<CargoInventoryService> _logger;

    public CargoInventoryService(
        TradingDbContext dbContext,
        IEventPublisher eventPublisher,
        ITradingSettingsService settingsService,
        IAppNotificationService appNotificationService,
        IGlobalSettingService globalSettingService,
        ILogger<CargoInventoryService> logger)
    {
        _dbContext = dbContext;
        _eventPublisher = eventPublisher;
        _settingsService = settingsService;
        _appNotificationService = appNotificationService;
        _globalSettingService = globalSettingService;
        _logger = logger;
    }

    /// <summary>
    /// Expects every item to have CargoReception and its Manifest loaded, since both are read
    /// without null checks. Source may be null. Items absent from gradings get null scores and null
    /// parameters.
    /// </summary>
    private async Task<List<CargoInventoryListDto>> MapToDtoListAsync(
        List<CargoItem> sortedData,
        Dictionary<int, CargoItemGrading> gradings,
        CancellationToken ct)
    {
        // Loads legacy ids for all distinct products in one query instead of one query per item; a
        // product not found maps to 0.
        var productIds = sortedData.Select(x => x.ProductId).Distinct().ToList();
        var productLegacyMap = await _dbContext.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.LegacyId, ct);

        // The contract label is chosen first by a transfer id on the manifest, so transferred
        // cargo gets that label whatever its contract type. Any type other than the three tested
        // falls to the last label. A weight is flagged as system-derived when it is fixed or its
        // display value differs, and as estimated only while quantity remains. For example, Weight
        // 100, DisplayWeight 95 and RemainQuantity 3 set both flags. GradingParameters joins the
        // titles of detail parameters with negative values.
        return sortedData.Select(x => new CargoInventoryListDto
        {
            Id = x.Id,
            ManifestId = x.CargoReception.ManifestId,
            LocationTransferId = x.CargoReception.Manifest.LocationTransferId,
            ContractType = x.CargoReception.Manifest.LocationTransferId != null ? "انتقالی" :
                           (x.CargoReception.ContractType == ContractType.Purchase ? "خرید" :
                            (x.CargoReception.ContractType == ContractType.Consignment ? "امانی" :
                             (x.CargoReception.ContractType == ContractType.PricedConsignment ? "امانی فی‌دار" :
                              "شراکتی"))),
            ProductLegacyId = productLegacyMap.GetValueOrDefault(x.ProductId, 0),
            ProductName = x.ProductName,
            Title = x.Title,
            ShipperLegacyId = x.CargoReception.Source?.LegacyPersonId ?? 0,
            ShipperName = x.CargoReception.Source != null ? x.CargoReception.Source.Title : x.CargoReception.TemporaryShipperName,
            IsShipperTemporary = x.CargoReception.SourceId == null && !string.IsNullOrWhiteSpace(x.CargoReception.TemporaryShipperName),
            CreatedAt = x.CargoReception.Manifest.CreatedAt,
            CargoDate = x.CargoReception.Manifest.CargoDate,
            
            Quantity = x.DisplayQuantity,
            Weight = x.DisplayWeight,
            RemainQuantity = x.DisplayRemainQuantity,
            RemainWeight = x.DisplayRemainWeight,
            IsSystemWeight = x.IsSystemFixedWeight || x.Weight != x.DisplayWeight,
            IsEstimatedWeight = (x.IsSystemFixedWeight || x.Weight != x.DisplayWeight) && x.RemainQuantity > 0,
            IsSystemQuantity = x.IsSystemFixedQuantity || x.Quantity != x.DisplayQuantity,
            IsEstimatedQuantity = (x.IsSystemFixedQuantity || x.Quantity != x.DisplayQuantity) && x.RemainWeight > 0,
            
            UnitPrice = x.UnitPrice,
            LineTotal = x.LineTotal,
            DefaultPrice = x.DefaultPrice,
            CategoryPricesJson = x.CategoryPricesJson,
            MinPrice = x.MinPrice,
            MaxPrice = x.MaxPrice,
            GradingScore = gradings.ContainsKey(x.Id) ? gradings[x.Id].Score : null,
            CalculatedScore = gradings.ContainsKey(x.Id) ? gradings[x.Id].CalculatedScore : null,
            GradingParameters = gradings.ContainsKey(x.Id) && gradings[x.Id].Details.Any(d => d.Value < 0) 
                ? string.Join("، ", gradings[x.Id].Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)) 
                : null,
            IsClosed = x.IsClosed,
            IsSettledInLegacy = x.IsSettledInLegacy,
            PriceTrackingLog = x.PriceTrackingLog
        }).ToList();
    }


    /// <summary>
    /// Throws a plain Exception for a missing item, a settled item or manifest, or any movement.
    /// Nothing is saved in those cases.
    /// </summary>
    public async Task DeleteCargoItemAsync(int id, CancellationToken ct = default)
    {
        // The reception's items and the manifest's receptions are loaded so the later emptiness
        // check and collection removals see the full sets.
        var item = await _dbContext.CargoItems
            .Include(c => c.CargoReception)
            .ThenInclude(r => r.Items)
            .Include(c => c.CargoReception)
            .ThenInclude(r => r.Manifest)
            .ThenInclude(m => m.Receptions)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

        if (item == null) throw new Exception("کالا یافت نشد.");

        // The manifest's settlement also blocks deletion, even when the item itself is unsettled.
        if (item.IsSettledInLegacy || (item.CargoReception?.Manifest?.IsSettledInLegacy ?? false))
            throw new Exception("این کالا یا سردفتر مربوط به آن در سیستم حسابداری صافی خورده و غیرقابل حذف است.");

        // محدودیت حذف: اگر مقداری خالی نشده باشد قابل حذف نیست
        if (item.Quantity != item.RemainQuantity || Math.Abs(item.Weight - item.RemainWeight) > 0.001m)
            throw new Exception("این کالا در سیستم گردش داشته (ارسال یا فروش) و قابل حذف نیست.");

        // The explicit null checks come after the movement test, so an item with no reception
        // still reaches them.
        var reception = item.CargoReception;
        if (reception == null) throw new Exception("رسید بار یافت نشد.");

        var manifest = reception.Manifest;
        if (manifest == null) throw new Exception("سردفتر یافت نشد.");

        // ۱. ثبت در کارافزای حذف همگام‌سازی با صافی (در صورت وجود برنامه در صافی)
        if (item.LegacyBarnamehId.HasValue && item.LegacyBarnamehId.Value > 0)
        {
            // The queue entry is only tracked here, so it is stored in the same save as the
            // deletion.
            _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue 
            { 
                EntityType = "Barnameh", 
                LegacyId = item.LegacyBarnamehId.Value 
            });
        }

        // Removing from the loaded collection first is what lets the Any() check below see the
        // reception as empty.
        reception.Items.Remove(item);
        _dbContext.CargoItems.Remove(item);

        // ۲. اگر رسید فاقد کالا شد، خود رسید را حذف می‌کنیم
        if (!reception.Items.Any())
        {
            manifest.Receptions.Remove(reception);
            _dbContext.CargoReceptions.Remove(reception);
        }

        // Any deletion marks the manifest as needing another sync, whether or not a legacy entry
        // was queued.
        manifest.IsSyncedToLegacy = false;

        // محاسبه وضعیت مجدد سردفتر
        manifest.ReEvaluateStatus();

        // All removals, the queue entry and the manifest changes are written in one SaveChanges
        // call.
        await _dbContext.SaveChangesAsync(ct);
        // Runs only after a successful save; if saving throws, no notification is sent.
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoItemDeleted");
    }

}
