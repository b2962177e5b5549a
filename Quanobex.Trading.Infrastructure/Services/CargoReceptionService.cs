/*
 * Records a finalized cargo reception for the current location and returns its id, manifest code
 * and mode. CreateAsync validates the input and turns named but unidentified products into product
 * rows. It then reuses the newest draft manifest for the same driver, or temporary driver name, or
 * creates a manifest with a freshly generated code. After mapping the header, handling driver and
 * vehicle, and building reception rows, it saves once to obtain generated ids, syncs local
 * payments against them and saves again. On success it broadcasts notifications; save failures are
 * logged and rethrown.
 */
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoReceptionService : ICargoReceptionService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyConnectionFactory _legacyConnectionFactory;
    private readonly ILegacyPersonSynchronizer _legacyPersonSynchronizer;
    private readonly ILogger<CargoReceptionService> _logger;
    private readonly ISettingService _settingService; // سرویس تنظیمات عمومی
    private readonly ITradingSettingsService _tradingSettingsService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly ILegacyTradingGateway _legacyGateway;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITradingLocationResolver _tradingLocationResolver;
    private readonly IGlobalSettingService _globalSettingService;


    public CargoReceptionService(
        TradingDbContext dbContext,
        ILegacyConnectionFactory legacyConnectionFactory,
        ILegacyPersonSynchronizer legacyPersonSynchronizer,
        ILogger<CargoReceptionService> logger,
        ISettingService settingService,
        ITradingSettingsService tradingSettingsService,
        IGlobalSettingService globalSettingService,
        IAppNotificationService appNotificationService,
        ILegacyTradingGateway legacyGateway,
        ICurrentUserService currentUserService,
        ITradingLocationResolver tradingLocationResolver)
    {
        _dbContext = dbContext;
        _legacyConnectionFactory = legacyConnectionFactory;
        _legacyPersonSynchronizer = legacyPersonSynchronizer;
        _logger = logger;
        _settingService = settingService;
        _tradingSettingsService = tradingSettingsService;
        _globalSettingService = globalSettingService;
        _appNotificationService = appNotificationService;
        _legacyGateway = legacyGateway;
        _currentUserService = currentUserService;
        _tradingLocationResolver = tradingLocationResolver;
    }

    /// <summary>
    /// Reads the configured code digit count and passes every existing manifest code to
    /// GenerateNextDailyCodeAsync; IgnoreQueryFilters keeps rows hidden by global query filters in
    /// that set, so their codes still count when the next code is chosen.
    /// </summary>
    private async Task<string> GenerateManifestCodeAsync(CancellationToken ct)
    {
        var settings = await _tradingSettingsService.GetCargoReceptionSettingsAsync(ct);

        return await _dbContext.CargoManifests
            .IgnoreQueryFilters()
            .Select(x => x.ManifestCode)
            .GenerateNextDailyCodeAsync(7, settings.CodeDigits, ct);
    }

    /// <summary>
    /// Mutates the input items in place: an item with no positive ProductId but a non-blank
    /// ProductName gets the Id of the product whose Name matches exactly, or of a newly inserted
    /// one. For example, two items both named "X" with no Id: the first inserts and saves "X", and
    /// the second then finds it by query and reuses its Id.
    /// </summary>
    private async Task PreProcessNewProductsAsync(CreateCargoReceptionDto input, CancellationToken ct)
    {
        foreach (var item in input.Items)
        {
            // اگر ID ندارد ولی نام محصول دارد (یعنی محصول جدید است)
            if ((!item.ProductId.HasValue || item.ProductId <= 0) && !string.IsNullOrWhiteSpace(item.ProductName))
            {
                // جستجوی محصول با این نام (شاید برای آیتم دیگر همین ورودی ایجاد شده باشد)
                var existingProduct = await _dbContext.Products
                    .FirstOrDefaultAsync(p => p.Name == item.ProductName, ct);

                if (existingProduct != null)
                {
                    item.ProductId = existingProduct.Id;
                }
                else
                {
                    _logger.LogInformation("پیش‌پردازش: ایجاد محصول جدید با نام '{ProductName}'", item.ProductName);

                    var newProduct = new Product
                    {
                        Name = item.ProductName,
                        LegacyId = 0,
                        SortOrder = 0, // Default
                        IsPosDefault = false
                    };

                    _dbContext.Products.Add(newProduct);
                    // Saving per new product is what assigns newProduct.Id and makes the row
                    // visible to the lookup for later items; it also commits the product before
                    // the reception itself is saved, so a later failure does not remove it.
                    await _dbContext.SaveChangesAsync(ct);
                    item.ProductId = newProduct.Id;
                }
            }
        }
    }

    public async Task<CargoReceptionResultDto> CreateAsync(CreateCargoReceptionDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("شروع ثبت پذیرش بار جدید. (Mode: {Mode})", input.Mode);

        // 1. تشخیص دستگاه و شعبه
        int locationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(cancellationToken);

        // Runs before preprocessing, so input rejected here creates no products.
        ValidateInput(input);

        // پیش‌پردازش محصولات جدید قبل از هر منطق دیگر
        await PreProcessNewProductsAsync(input, cancellationToken);

        // 2. دریافت تنظیمات دهدهی وزن
        int wDecimals = await _settingService.GetValueAsync<int>("System.WeightDecimalPlaces", 0, cancellationToken);
        // A configured value of 3 becomes 2, while 0 or 1 pass through unchanged.
        wDecimals = Math.Min(wDecimals, 2); // SQL Limit

        // 3. آماده‌سازی دیکشنری بسته‌بندی‌ها
        var pkgTypes = await _dbContext.PackagingTypes
            .ToDictionaryAsync(p => p.Id, p => p.Title, cancellationToken);

        CargoManifest? manifest = null;

        // A draft is searched for only when a positive DriverId or a non-blank temporary driver
        // name is given; otherwise a new manifest is always created.
        if (input.DriverId > 0 || !string.IsNullOrWhiteSpace(input.TemporaryDriverName))
        {
            var q = _dbContext.CargoManifests
                .Include(m => m.Receptions)
                .Include(m => m.Payments)
                .Where(m => m.Status == CargoReceptionStatus.Draft);

            // A positive DriverId takes precedence and the temporary name is then ignored; the
            // name is matched exactly, and among several matching drafts the one with the highest
            // Id wins.
            if (input.DriverId != null && input.DriverId > 0)
                q = q.Where(m => m.DriverId == input.DriverId);
            else
                q = q.Where(m => m.TemporaryDriverName == input.TemporaryDriverName);

            manifest = await q.OrderByDescending(m => m.Id).FirstOrDefaultAsync(cancellationToken);
        }

        if (manifest != null)
        {
            _logger.LogInformation("پیش‌نویس قبلی با شناسه {DraftId} یافت شد و آپدیت می‌شود.", manifest.Id);

            // حذف اقلام قبلی
            _dbContext.CargoReceptions.RemoveRange(manifest.Receptions);
            // The draft's earlier receptions are deleted and the collection emptied so the rows
            // are rebuilt purely from this input; the draft jumps straight to Finalized and is
            // flagged as not yet synced to the legacy system.
            manifest.Receptions.Clear();
            manifest.Status = CargoReceptionStatus.Finalized;
            manifest.FinalizedAt = TrueAppTime.TehranTime;
            manifest.Mode = input.Mode;
            manifest.IsSyncedToLegacy = false;
        }
        else
        {
            // A code is generated only in this branch, so a reused draft keeps the ManifestCode it
            // already has.
            var manifestCode = await GenerateManifestCodeAsync(cancellationToken);
            manifest = new CargoManifest
            {
                LocationId = locationId,
                ManifestCode = manifestCode,
                Status = CargoReceptionStatus.Finalized,
                FinalizedAt = TrueAppTime.TehranTime
            };
            _dbContext.CargoManifests.Add(manifest);
        }

        // مپ کردن داده‌های ورودی به سربرگ
        MapInputToManifest(input, manifest);

        // مدیریت هوشمند پویشگر، وضعیت خودرو و لحاظ کردن عدم ثبت راننده
        await HandleDriverAndVehicleAsync(manifest, input, cancellationToken);

        // دریافت کنترل موجودی (با پشتیبانی از ID جدید)
        var productIds = input.Items.Where(i => i.ProductId.HasValue).Select(i => i.ProductId!.Value).Distinct().ToList();
        // Builds a product Id to ControlMethod map for GenerateReceptionsAsync; Ids with no
        // matching product are simply absent from it.
        var productControlMethods = await _dbContext.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id,
                               p => p.ControlMethod,
                               cancellationToken);

        await GenerateReceptionsAsync(manifest, input, pkgTypes, wDecimals, locationId, productControlMethods, cancellationToken);

        // Two saves are needed: the first assigns database ids to the manifest and its receptions,
        // which SyncLocalPaymentsAsync then uses, and the second stores the payment changes it
        // makes. Only these steps are covered by the catch below.
        try
        {
            // 1. یک بار کل تغییرات (هدر، آیتم‌ها و سند مالی) را ذخیره می‌کنیم تا ID واقعی تولید شود
            await _dbContext.SaveChangesAsync(cancellationToken);

            // 2. همگام‌سازی پرداخت‌های محلی با شناسه‌های واقعی
            await SyncLocalPaymentsAsync(manifest, input.DriverPayDate, cancellationToken);

            // 3. در آخر تغییرات مربوط به وجوه را نیز در دیتابیس ذخیره می‌کنیم
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("پذیرش بار با شناسه {ManifestId} باموفقیت در سیستم قطعی شد.", manifest.Id);

            // InventoryUpdated is sent after every successful save, while LookupDataChanged is
            // sent only when the driver, the master shipper or any item's shipper was flagged for
            // auto-registration.
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoReceptionCreated");
            if (input.AutoRegisterDriver || input.AutoRegisterMasterShipper || input.Items.Any(i => i.AutoRegisterShipper))
            {
                await _appNotificationService.SendToAllAsync("LookupDataChanged", "CargoReceptionCreated");
            }

            return new CargoReceptionResultDto
            {
                Id = manifest.Id,
                ManifestCode = manifest.ManifestCode,
                Mode = manifest.Mode
            };
        }
        catch (Exception ex)
        {
            // The error is logged and then rethrown unchanged, so callers still receive the
            // original exception.
            _logger.LogError(ex, "خطای دیتابیس در زمان ذخیره پذیرش بار جدید.");
            throw;
        }
    }
}
