/*
 * Builds cargo inventory lists for printing. GetPricingPrintListAsync runs the filtered paged
 * query, capped by a settings value. If the result fits, it stores a print session holding the
 * ordered row ids under a random four-digit code and returns that code with the rows.
 * GetPrintListAsync ignores filters and loads every open, unsettled cargo item that has stock. It
 * sorts the items and maps them to list DTOs. Both methods use the class's database context; the
 * first also reads reception settings.
 */
namespace Quanobex.Trading.Infrastructure.Services;

using Application.DTOs.Inventory;
using Application.DTOs.Settings;
using Application.Interfaces;
using Core.Entities;
using Core.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// سرویس سفارشی مخصوص لیست موجودی بار
/// </summary>
public partial class CargoInventoryService : ICargoInventoryService
{
    /// <summary>
    /// دریافت یکجای موجودی بار بر اساس فیلترهای صفحه اصلی برای پرینت پرایسینگ
    /// </summary>
    /// <param name="filter">فیلتر انتخابی</param>
    /// <param name="cancellationToken">توکن لغو عملیات</param>
    /// <returns>پاسخ حاوی لیست یکجای رکوردها و شماره سشن چاپ</returns>
    public async Task<CargoPricingPrintResultDto> GetPricingPrintListAsync(CargoInventoryFilterDto filter, CancellationToken cancellationToken = default)
    {
        var settings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
        // A zero or negative setting falls back to 500 rows.
        var maxRows = settings.MaxPricingPrintRows > 0 ? settings.MaxPricingPrintRows : 500;

        // These lines change the caller's filter object. Forcing page 1 with a size of maxRows + 1
        // puts every allowed row on a single page. For example, a cap of 500 gives a page size of
        // 501.
        filter.Page = 1;
        filter.PageSize = maxRows + 1;

        var pagedResult = await GetPagedListAsync(filter, cancellationToken);
        
        // The check uses TotalCount, not the page length, so any matching set larger than the cap
        // is rejected.
        if (pagedResult.TotalCount > maxRows)
        {
            throw new Exception($"تعداد رکوردها ({pagedResult.TotalCount}) بیش از حد مجاز ({maxRows} ردیف) است. لطفاً نتایج را محدودتر کنید.");
        }

        var orderedIds = pagedResult.Data.Select(x => x.Id).ToList();

        // When nothing matches, it returns an empty code and saves no session.
        if (!orderedIds.Any())
        {
            return new CargoPricingPrintResultDto
            {
                PrintSessionCode = "",
                Items = new List<CargoInventoryListDto>()
            };
        }

        var random = new Random();
        string shortCode;
        while (true)
        {
            // Next's upper bound is exclusive, so codes run from 1000 to 9998. The loop keeps
            // drawing until no CargoPricing session already uses the code.
            shortCode = random.Next(1000, 9999).ToString();
            var codeExists = await _dbContext.PrintSessions.AnyAsync(x => x.ShortCode == shortCode && x.EntityType == "CargoPricing", cancellationToken);
            if (!codeExists) break;
        }

        // The ids are stored as a JSON array in query order, for example [12,7,30]. This keeps the
        // printed order recoverable from the code.
        var printSession = new PrintSession
        {
            ShortCode = shortCode,
            EntityType = "CargoPricing",
            OrderedIdsJson = System.Text.Json.JsonSerializer.Serialize(orderedIds)
        };

        _dbContext.PrintSessions.Add(printSession);
        // The session is saved before returning, so the code exists in the database by the time
        // the caller receives it.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new CargoPricingPrintResultDto
        {
            PrintSessionCode = shortCode,
            Items = pagedResult.Data.ToList()
        };
    }

    /// <summary>
    /// دریافت لیست یکجا و فیلترشده موجودی بار برای پرینت
    /// </summary>
    /// <param name="cancellationToken">توکن لغو عملیات</param>
    /// <returns>فهرست سطرهای موجودی بار</returns>
    public async Task<List<CargoInventoryListDto>> GetPrintListAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("درخواست دریافت یکجای لیست موجودی بار برای پرینت دریافت شد.");

        // The Source, Manifest and Product includes feed the filter, sort and mapping below. A row
        // passes if it is not closed, not settled and its product shows in open inventory.
        // Weight-controlled rows also need a positive weight, remaining weight or remaining
        // quantity. Other rows need a positive quantity, remaining quantity or remaining weight.
        var query = _dbContext.CargoItems
            .AsNoTracking()
            .Include(x => x.CargoReception)
                .ThenInclude(x => x.Source)
            .Include(x => x.CargoReception)
                .ThenInclude(x => x.Manifest)
            .Include(x => x.Product);

        // اعمال فیلترهای پایه (بسته نشده + وزن مثبت/باقیمانده + مجوز محصول در موجودی باز)
        var items = await query
            .Where(x => !x.IsClosed
                && !x.IsSettledInLegacy
                && x.Product.ShowInOpenInventory
                && (x.ControlMethod == InventoryControlMethod.Weight 
                    ? (x.Weight > 0 || x.RemainWeight > 0 || x.RemainQuantity > 0) 
                    : (x.Quantity > 0 || x.RemainQuantity > 0 || x.RemainWeight > 0)))
            .OrderBy(x => x.ProductName)
            .ThenBy(x => x.CargoReception.Source != null ? x.CargoReception.Source.Title : x.CargoReception.TemporaryShipperName)
            .ThenBy(x => x.Title)
            .ThenByDescending(x => x.RemainWeight)
            .ToListAsync(cancellationToken);

        _logger.LogInformation("تعداد {Count} ردیف کالا جهت پرینت استخراج شد.", items.Count);

        // The mapping runs in memory after loading. The transfer label takes precedence whenever
        // the manifest has a LocationTransferId. Contract types other than the three listed get
        // the last label. ProductLegacyId issues a separate query for each row and is 0 when
        // ProductId is not positive.
        var dtos = items.Select(x => new CargoInventoryListDto
        {
            Id = x.Id,
            ManifestId = x.CargoReception.ManifestId,
            LocationTransferId = x.CargoReception.Manifest.LocationTransferId,
            ContractType = x.CargoReception.Manifest.LocationTransferId.HasValue
                ? "انتقالی"
                : x.CargoReception.ContractType == ContractType.Purchase ? "خرید"
                : x.CargoReception.ContractType == ContractType.Consignment ? "امانی"
                : x.CargoReception.ContractType == ContractType.PricedConsignment ? "امانی فی‌دار"
                : "شراکتی",
            ProductLegacyId = x.ProductId > 0
                ? _dbContext.Products.Where(p => p.Id == x.ProductId).Select(p => p.LegacyId).FirstOrDefault()
                : 0,
            ProductName = x.ProductName,
            Title = x.Title,
            ShipperName = x.CargoReception.Source != null ? x.CargoReception.Source.Title : x.CargoReception.TemporaryShipperName,
            IsShipperTemporary = x.CargoReception.SourceId == null && !string.IsNullOrWhiteSpace(x.CargoReception.TemporaryShipperName),
            CreatedAt = x.CargoReception.Manifest.CreatedAt,
            Quantity = x.Quantity,
            Weight = x.DisplayWeight,
            RemainQuantity = x.RemainQuantity,
            RemainWeight = x.DisplayRemainWeight,
            IsClosed = x.IsClosed,
            IsSettledInLegacy = x.IsSettledInLegacy
        });

        // ToList runs the deferred Select, which also runs the per-row legacy id lookups.
        return dtos.ToList();
    }
}
