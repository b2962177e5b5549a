using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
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

    private async Task<List<CargoInventoryListDto>> MapToDtoListAsync(
        List<CargoItem> sortedData,
        Dictionary<int, CargoItemGrading> gradings,
        CancellationToken ct)
    {
        // Product legacy ids are fetched in one query for all distinct products; a product not
        // found maps to legacy id 0.
        var productIds = sortedData.Select(x => x.ProductId).Distinct().ToList();
        var productLegacyMap = await _dbContext.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.LegacyId, ct);

        return sortedData.Select(x => new CargoInventoryListDto
        {
            Id = x.Id,
            ManifestId = x.CargoReception.ManifestId,
            LocationTransferId = x.CargoReception.Manifest.LocationTransferId,
            ContractType = x.CargoReception.Manifest.LocationTransferId != null ? "انتقالی" :
                           (x.CargoReception.ContractType == ContractType.Sale ? "خرید" :
                            (x.CargoReception.ContractType == ContractType.Amanati ? "امانی" :
                             (x.CargoReception.ContractType == ContractType.AmanatFiDar ? "امانی فی‌دار" :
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


    public async Task<CargoPricingPrintResultDto> GetPricingPrintListAsync(CargoInventoryFilterDto filter, CancellationToken cancellationToken = default)
    {
        var statusStr = filter.Status ?? string.Empty;

        // An absent, blank or unparsable lock date leaves the filters running without one.
        dynamic pricingSetting = await _globalSettingService.GetSettingValueAsync("Trading.Inventory.PricingLockDate", typeof(string));
        DateTime? pricingLockDate = null;
        if (!string.IsNullOrWhiteSpace(pricingSetting?.Value) && DateTime.TryParse(pricingSetting.Value, out DateTime parsed))
            pricingLockDate = parsed;

        dynamic impactSetting = await _globalSettingService.GetSettingValueAsync("Trading.Pricing.HagAlZahmat.Impact", typeof(string));
        // The impact flag is on only for the exact text "True".
        var hasImpact = !string.IsNullOrWhiteSpace(impactSetting?.Value) && impactSetting.Value == "True";

        // ۱. بازیابی تعرفه زحمت کشی (مطابق با درخواست کاربر همیشه از موجودیت تعرفه جاری می‌خوانیم)
        var tariff = await _dbContext.ShipperServiceTariffs.FirstOrDefaultAsync(t => t.Code == "HAG_ZAHMAT_COST", cancellationToken);
        // Both percentages use the same tariff value and are 0 when the tariff is missing or not
        // percent-based.
        var server_hag = tariff?.CostCalculationType == TariffType.Percent ? tariff.CostLegacyValue : 0;
        var localHag = tariff?.CostCalculationType == TariffType.Percent ? tariff.CostLegacyValue : 0;

        // ۲. فیلتر کردن بهای فروش (جاری/ثبت‌نشده)
        List<CargoItem> rawData;
        // Only the exact lowercase "priced" selects priced items; any other status, including null
        // or empty, selects items whose current price is zero.
        if (statusStr == "priced")
        {
            // فقط بارهایی که قیمت جاری دارند
            rawData = await _dbContext.CargoItems
                .Where(c => c.CurrentPrice > 0)
                .Include(c => c.CargoReception).ThenInclude(r => r.Source)
                .Include(c => c.CargoReception).ThenInclude(r => r.Manifest)
                .Include(c => c.CargoGradings).ThenInclude(cg => cg.Details).ThenInclude(d => d.Parameter)
                .ToListAsync(cancellationToken);
        }
        else
        {
            // بارهایی که قیمت جاری ندارند
            rawData = await _dbContext.CargoItems
                .Where(c => c.CurrentPrice == 0) 
                .Include(c => c.CargoReception).ThenInclude(r => r.Source)
                .Include(c => c.CargoReception).ThenInclude(r => r.Manifest)
                .Include(c => c.CargoGradings).ThenInclude(cg => cg.Details).ThenInclude(d => d.Parameter)
                .ToListAsync(cancellationToken);
        }

        // ۳. فیلتر تاریخ و فیلتر تاریخ بررسی نهایی (به میلادی تبدیل و اصلاح بازه برای جاری/ثبت شده)
        var appliedFilter = filter with { UsePricingLockDate = true };
        var gregorianFilter = CreateGregorianDateFilter(appliedFilter);
        var query = ApplyFilters(rawData.AsQueryable(), gregorianFilter, pricingLockDate);
        var filteredList = query.ToList();

        // اگر وضعیت ثبت شده است، قیمت‌ها را بر اساس تاریخ بررسی محاسبه کن
        if (statusStr == "priced")
        {
            // Prices are recalculated per item against the newest price window applied on or
            // before the item's price date, falling back to the manifest's cargo date and then
            // DateTime.MinValue.
            foreach (var c in filteredList)
            {
                var targetDate = c.PriceDate ?? c.CargoReception?.Manifest?.CargoDate ?? DateTime.MinValue;
                var priceHistories = await _dbContext.PriceWindowHistories
                    .Where(p => p.ApplyDate <= targetDate)
                    .OrderByDescending(p => p.ApplyDate)
                    .Take(1)
                    .ToListAsync(cancellationToken);
                
                // With no window on or before the target date the item keeps its stored prices.
                var activeWindow = priceHistories.FirstOrDefault();
                
                if (activeWindow != null)
                {
                    // A missing JSON column is treated as an empty object so deserialization does
                    // not fail.
                    dynamic dir = System.Text.Json.JsonSerializer.Deserialize<dynamic>(activeWindow.DailyRateIndex1Json ?? "{}")!;
                    dynamic sri = System.Text.Json.JsonSerializer.Deserialize<dynamic>(activeWindow.SriJson ?? "{}")!;
                    dynamic qfj = System.Text.Json.JsonSerializer.Deserialize<dynamic>(activeWindow.QualityFactorJson ?? "{}")!;

                    // Pricing segments are loaded again for every item in the loop, so the query
                    // count grows with the number of priced items.
                    var segs = await _dbContext.PricingSegments.ToListAsync(cancellationToken);
                    var specs = await _dbContext.ProductPricingSpecifications
                        .Where(s => s.CargoItemId == c.Id)
                        .ToListAsync(cancellationToken);

                    var calculatedPrices = _dbContext.CalculateProductCategoryPrices(
                        c, specs, segs, sri, dir, qfj, 
                        activeWindow.CreateType ?? 0,
                        server_hag, localHag, hasImpact);

                    // Update memory object
                    c.DailyRateIndex1 = calculatedPrices.daily1;
                    c.DailyRateIndex2 = calculatedPrices.daily2;
                    c.QualityFactor = calculatedPrices.factorVal;
                    c.DefaultPrice = calculatedPrices.defaultPrice;
                    c.MinPrice = calculatedPrices.minPrice;
                    c.MaxPrice = calculatedPrices.maxPrice;
                    c.BourseAspiImpactPercent = calculatedPrices.currentHag;
                    c.LocalAspiImpactPercent = calculatedPrices.localHag;
                }
            }
        }

        // २. صفحه بندی در حافظه
        var sortedData = query.OrderBy(x => x.CargoReception.Manifest.CargoDate).ToList();
        // ToDictionary throws on duplicate ids; each CargoItem appears once, so ids are unique.
        var gradings = sortedData.ToDictionary(
            x => x.Id,
            x => x.CargoGradings.FirstOrDefault(cg => cg.PMSeasonParameterId == 0) ?? x.CargoGradings.OrderByDescending(cg => cg.CreatedAt).FirstOrDefault());

        var finalItems = await MapToDtoListAsync(sortedData, gradings, cancellationToken);

        return new CargoPricingPrintResultDto
        {
            Items = finalItems,
            ServerHagPercent = server_hag
        };
    }

    public async Task<CargoInventoryPagedResultDto> GetPagedListAsync(CargoInventoryFilterDto filter, CancellationToken cancellationToken = default)
    {
        dynamic setting = await _globalSettingService.GetSettingValueAsync("Trading.Inventory.PricingLockDate", typeof(string));
        DateTime? pricingLockDate = null;
        if (!string.IsNullOrWhiteSpace(setting?.Value) && DateTime.TryParse(setting.Value, out DateTime parsed))
            pricingLockDate = parsed;

        // 1. دریافت داده‌های خام
        var rawData = await _dbContext.CargoItems
            .Include(c => c.CargoReception).ThenInclude(r => r.Source)
            .Include(c => c.CargoReception).ThenInclude(r => r.Manifest)
            .Include(c => c.CargoGradings).ThenInclude(g => g.Details).ThenInclude(d => d.Parameter)
            .ToListAsync(cancellationToken);

        // فیلتر اصلی خام (در سطح کوئری اصلی)
        var query = rawData.AsQueryable();
        var gregorianFilter = CreateGregorianDateFilter(filter);
        query = ApplyFilters(query, gregorianFilter, pricingLockDate);
        
        var filteredList = query.ToList();

        // 2. لاجیک سبز و محاسبه بهای فروش تاثیر گراف بسپاشی فاز ۲
        var productIds = filteredList.Select(x => x.ProductId).Distinct().ToList();
        var sources = await _dbContext.Set<Product>()
            .Where(s => productIds.Contains(s.Id))
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // فیلتر سبز (در سطح حافظه)
        if (filter.Status?.ToLower() == "priced")
        {
            filteredList = filteredList.Where(x => x.PriceTrackingStatus == "سبز (قیمت‌گذاری شده و نهایی)").ToList();
        }
        else if (filter.Status?.ToLower() == "unpriced")
        {
            // "Unpriced" excludes both the green and the yellow tracking statuses, so yellow items
            // appear under neither status filter.
            filteredList = filteredList.Where(x => x.PriceTrackingStatus != "سبز (قیمت‌گذاری شده و نهایی)" && x.PriceTrackingStatus != "زرد (تبعات تغییر ارزش گراف در جدول تاریخی)").ToList();
        }

        // 3. صفحه بندی در حافظه (چون فازهای مختلف لاجیک‌های داینامیک بانکی پیچیده لود می‌کنند از مد صفحه‌بندی در حافظه استفاده می‌شود)
        var totalCount = filteredList.Count;
        var sortedData = filteredList.OrderByDescending(x => x.CargoReception.Manifest.CargoDate).ToList();
        // Page is 1-based; page 1 with size 20 skips 0 and takes items 1 to 20, page 3 skips 40.
        var pagedItems = sortedData
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // 4. واکشی امتیازات پخش شده در حافظه
        var itemIds = pagedItems.Select(x => x.Id).ToList();
        var gradings = await _dbContext.CargoItemGradings
            .Include(g => g.Details)
                .ThenInclude(d => d.Parameter)
            .Where(g => itemIds.Contains(g.CargoItemId))
            .ToListAsync(cancellationToken);

        // مپ بیرونی پخش شده خام
        var processedMap = new Dictionary<int, CargoItemGrading>();
        foreach (var c in pagedItems)
        {
            // Settled gradings win over unsettled ones, and among those the latest grading date
            // wins; items without any grading get no map entry.
            var best = gradings.Where(x => x.CargoItemId == c.Id)
                               .OrderByDescending(x => x.IsSettled)
                               .ThenByDescending(x => x.GradingDate)
                               .FirstOrDefault();
            if (best != null) processedMap[c.Id] = best;
        }

        var items = await MapToDtoListAsync(pagedItems, processedMap, cancellationToken);

        return new CargoInventoryPagedResultDto
        {
            Items = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task DeleteCargoItemAsync(int id, CancellationToken ct = default)
    {
        var item = await _dbContext.CargoItems
            .Include(c => c.CargoReception)
            .ThenInclude(r => r.Items)
            .Include(c => c.CargoReception)
            .ThenInclude(r => r.Manifest)
            .ThenInclude(m => m.Receptions)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

        // Deletion is refused in this order: missing item, then anything settled in the legacy
        // accounting system (item or its manifest), then any movement, and only then missing
        // reception or manifest.
        if (item == null) throw new Exception("کالا یافت نشد.");

        if (item.IsSettledInLegacy || (item.CargoReception?.Manifest?.IsSettledInLegacy ?? false))
            throw new Exception("این کالا یا سردفتر مربوط به آن در سیستم حسابداری صافی خورده و غیرقابل حذف است.");

        // محدودیت حذف: اگر مقداری خالی نشده باشد قابل حذف نیست
        if (item.Quantity != item.RemainQuantity || Math.Abs(item.Weight - item.RemainWeight) > 0.001m)
            throw new Exception("این کالا در سیستم گردش داشته (ارسال یا فروش) و قابل حذف نیست.");

        var reception = item.CargoReception;
        if (reception == null) throw new Exception("رسید بار یافت نشد.");

        var manifest = reception.Manifest;
        if (manifest == null) throw new Exception("سردفتر یافت نشد.");

        // ۱. ثبت در کارافزای حذف همگام‌سازی با صافی (در صورت وجود برنامه در صافی)
        if (item.LegacyBarnamehId.HasValue && item.LegacyBarnamehId.Value > 0)
        {
            _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue 
            { 
                EntityType = "Barnameh", 
                LegacyId = item.LegacyBarnamehId.Value 
            });
        }

        // Removing from the reception's loaded collection as well as the DbSet keeps the emptiness
        // check below accurate, since that check reads the in-memory collection.
        reception.Items.Remove(item);
        _dbContext.CargoItems.Remove(item);

        // ۲. اگر رسید فاقد کالا شد، خود رسید را حذف می‌کنیم
        if (!reception.Items.Any())
        {
            manifest.Receptions.Remove(reception);
            _dbContext.CargoReceptions.Remove(reception);
        }

        // Any deletion marks the manifest as needing another sync to the legacy system, even when
        // no legacy queue entry was added.
        manifest.IsSyncedToLegacy = false;

        // محاسبه وضعیت مجدد سردفتر
        manifest.ReEvaluateStatus();

        await _dbContext.SaveChangesAsync(ct);
        // Clients are notified only after the save succeeds; a failed save throws before any
        // notification is sent.
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoItemDeleted");
    }

    public async Task<List<CargoInventoryListDto>> GetPrintListAsync(CancellationToken cancellationToken = default)
    {
        dynamic setting = await _globalSettingService.GetSettingValueAsync("Trading.Inventory.PricingLockDate", typeof(string));
        DateTime? pricingLockDate = null;
        if (!string.IsNullOrWhiteSpace(setting?.Value) && DateTime.TryParse(setting.Value, out DateTime parsed))
            pricingLockDate = parsed;

        // 1. دریافت داده‌های خام
        var rawData = await _dbContext.CargoItems
            .Include(c => c.CargoReception).ThenInclude(r => r.Source)
            .Include(c => c.CargoReception).ThenInclude(r => r.Manifest)
            .Include(c => c.CargoGradings).ThenInclude(g => g.Details).ThenInclude(d => d.Parameter)
            .ToListAsync(cancellationToken);

        // در چاپ تمام لیست نمایشی را می‌گیریم
        var currentFilter = new CargoInventoryFilterDto { ShowAll = true };
        var gregorianFilter = CreateGregorianDateFilter(currentFilter);
        var query = ApplyFilters(rawData.AsQueryable(), gregorianFilter, pricingLockDate);
        var filteredList = query.ToList();

        // 2. لاجیک سبز و محاسبه بهای فروش تاثیر گراف بسپاشی فاز ۲
        var productIds = filteredList.Select(x => x.ProductId).Distinct().ToList();
        var sources = await _dbContext.Set<Product>()
            .Where(s => productIds.Contains(s.Id))
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // 3. صفحه بندی در حافظه
        var sortedData = filteredList.OrderByDescending(x => x.CargoReception.Manifest.CargoDate).ToList();

        // 4. واکشی امتیازات پخش شده در حافظه
        var itemIds = sortedData.Select(x => x.Id).ToList();
        var gradings = await _dbContext.CargoItemGradings
            .Include(g => g.Details)
                .ThenInclude(d => d.Parameter)
            .Where(g => itemIds.Contains(g.CargoItemId))
            .ToListAsync(cancellationToken);

        // مپ بیرونی پخش شده خام
        var processedMap = new Dictionary<int, CargoItemGrading>();
        foreach (var c in sortedData)
        {
            var best = gradings.Where(x => x.CargoItemId == c.Id)
                               .OrderByDescending(x => x.IsSettled)
                               .ThenByDescending(x => x.GradingDate)
                               .FirstOrDefault();
            if (best != null) processedMap[c.Id] = best;
        }

        return await MapToDtoListAsync(sortedData, processedMap, cancellationToken);
    }

    public async Task SetPricesAsync(SetCargoPriceDto input, CancellationToken cancellationToken = default)
    {
        // Re-fetch items directly
        var items = await _dbContext.CargoItems
            .Where(c => input.Ids.Contains(c.Id))
            .ToListAsync(cancellationToken);

        foreach (var item in items)
        {
            // Prices are applied to every found item; ids in the input that match no item are
            // ignored silently.
            item.SetPrices(input.DefaultPrice, input.MinPrice, input.MaxPrice);
            
            if (!string.IsNullOrWhiteSpace(input.ManualCategoryPricesJson))
            {
                item.CategoryPricesJson = input.ManualCategoryPricesJson;
            }

            // A new current price is stored only when positive; otherwise an existing price date
            // is kept and a missing one is set to the given date or the local current time.
            if (input.CurrentPrice.HasValue && input.CurrentPrice.Value > 0)
            {
                item.CurrentPrice = input.CurrentPrice.Value;
                item.PriceDate = input.PriceDate ?? DateTime.Now;
            }
            else if (!item.PriceDate.HasValue)
            {
                item.PriceDate = input.PriceDate ?? DateTime.Now;
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);
        
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "PricesChanged");
    }
}
