/*
 * Builds a per-product summary of one day's cargo manifests and can add a forecast of cargo still
 * expected from incoming drivers. The day's non-canceled manifests give the totals. Each eligible
 * driver's latest earlier manifest gives the baseline. Drivers who finalized today and also have a
 * baseline set a per-product ratio of today's amount to the previous one. That ratio scales the
 * baseline of drivers who have not finalized yet. Rows are anonymous objects sorted by LegacyId.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// سرویس برای مشاهده موجودی بار و پیش‌بینی ورودی کامیون‌ها.
/// </summary>
public partial class CargoInventoryService : ICargoInventoryService
{
    /// <summary>
    /// Omitting the date gives the current date in Tehran time; products with nothing today and no
    /// positive forecast are left out.
    /// </summary>
    public async Task<object> GetDailyAggregatedAsync(DateTime? targetDate = null, CancellationToken cancellationToken = default)
    {
        // A caller-supplied value keeps its time part, so the 24-hour window then starts at that
        // time rather than at midnight.
        var target = targetDate ?? TrueAppTime.TehranTime.Date;
        var nextDay = target.AddDays(1);

        // 1. بارهای فعال (Posted / Partial / InProgress)
        var activeTrucks = await _dbContext.CargoManifests
            .AsNoTracking()
            .Include(m => m.Receptions)
                .ThenInclude(r => r.Items)
                    .ThenInclude(i => i.Product)
            .Where(m => m.CreatedAt >= target && m.CreatedAt < nextDay
                       && m.Status != CargoReceptionStatus.Canceled)
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        // 2. رانندگان ورودی که پیش‌بینی برایشان مسدود نشده است
        var incomingDriverIds = await _dbContext.Drivers
            .Where(d => d.IsIncoming && (d.PredictionIgnoreUntil == null || d.PredictionIgnoreUntil < target))
            .Select(d => d.Id)
            .ToListAsync(cancellationToken);

        // Per driver, the manifest with the highest Id before the target day counts as the most
        // recent one, not the one with the latest CreatedAt; only ids come back here.
        var lastManifestIds = await _dbContext.CargoManifests
            .Where(m => m.CreatedAt < target
                       && m.Status != CargoReceptionStatus.Canceled
                       && m.DriverId != null 
                       && incomingDriverIds.Contains(m.DriverId!.Value))
            .GroupBy(m => m.DriverId)
            .Select(g => g.Max(m => m.Id))
            .ToListAsync(cancellationToken);

        // The ids are loaded again here with receptions, items and products, because the grouped
        // query above returns ids only.
        var lastManifests = await _dbContext.CargoManifests
            .AsNoTracking()
            .Include(m => m.Receptions)
                .ThenInclude(r => r.Items)
                    .ThenInclude(i => i.Product)
            .Where(m => lastManifestIds.Contains(m.Id))
            .AsSplitQuery()
            .ToListAsync(cancellationToken);

        // The combined list serves only to collect every product seen today or in any baseline
        // manifest.
        var allRelevantTrucks = activeTrucks.Concat(lastManifests).ToList();

        // دریافت تنظیمات
        var settings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
        // This threshold is compared with the number of distinct drivers who have a finalized
        // manifest today.
        var minVehicles = settings.MinVehiclesForPrediction;

        // 5. شناسایی رانندگان مشترک و رانندگانی که هنوز نرسیده‌اند
        var activeDriverKeys = activeTrucks.Where(m => m.Status == CargoReceptionStatus.Finalized).Select(m => GetDriverKey(m)).Distinct().ToList();
        // Each eligible driver contributes at most one key here, since only one baseline manifest
        // per driver is loaded.
        var previousDriverKeys = lastManifests.Select(m => GetDriverKey(m)).Distinct().ToList();
        
        // Drivers finalized today who also have a baseline give the today-to-previous ratio.
        var commonDrivers = activeDriverKeys.Intersect(previousDriverKeys).ToList();
        // These drivers have a baseline but no finalized manifest today, though they may still
        // have manifests in other statuses.
        var unarrivedDrivers = previousDriverKeys.Except(activeDriverKeys).ToList();

        // Prediction is skipped unless enough drivers finalized today and at least one of them has
        // a baseline to compare with.
        var isPredictionActive = activeDriverKeys.Count >= minVehicles && commonDrivers.Any();

        // 6. جمع‌آوری و ترکیب محصولات
        var allProducts = allRelevantTrucks
            .SelectMany(m => m.Receptions)
            .SelectMany(r => r.Items)
            .Select(i => i.Product)
            .GroupBy(i => i.Id)
            .Select(g => g.First())
            .ToList();

        var result = new List<object>();
        foreach (var p in allProducts)
        {
            // Totals cover today's manifests in every non-canceled status, finalized or not.
            var items = activeTrucks
                .SelectMany(m => m.Receptions)
                .SelectMany(r => r.Items)
                .Where(i => i.ProductId == p.Id)
                .ToList();

            var totalQty = items.Sum(x => x.Quantity);
            var totalWeight = items.Sum(x => x.DisplayWeight);
            // Received is quantity minus remaining per item, so received plus remaining equals the
            // total quantity.
            var receivedQty = items.Sum(x => x.Quantity - x.RemainQuantity);
            var receivedWeight = items.Sum(x => x.Weight - x.RemainWeight);
            var remainQty = items.Sum(x => x.RemainQuantity);
            var remainWeight = items.Sum(x => x.RemainWeight);

            decimal? predictedIncomingQty = null;
            decimal? predictedIncomingWeight = null;

            if (isPredictionActive)
            {
                // The ratio numerators use only finalized manifests of common drivers, so partial
                // deliveries do not lower the ratio.
                var ratioActiveQty = activeTrucks
                    .Where(m => m.Status == CargoReceptionStatus.Finalized && commonDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Quantity);

                var ratioActiveWeight = activeTrucks
                    .Where(m => m.Status == CargoReceptionStatus.Finalized && commonDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Weight);

                // The denominators are the same drivers' baseline amounts for this product.
                var ratioLastQty = lastManifests
                    .Where(m => commonDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Quantity);

                var ratioLastWeight = lastManifests
                    .Where(m => commonDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Weight);

                // For example, 80 units today against 100 previously gives 0.8; a zero baseline
                // falls back to 1.0 rather than dividing by zero.
                var incomingRatioQty = ratioLastQty > 0 ? (ratioActiveQty / ratioLastQty) : 1.0m;
                var incomingRatioWeight = ratioLastWeight > 0 ? (ratioActiveWeight / ratioLastWeight) : 1.0m;

                // This is the baseline volume of drivers who are still expected.
                var unarrivedProductQty = lastManifests
                    .Where(m => unarrivedDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Quantity);

                var unarrivedProductWeight = lastManifests
                    .Where(m => unarrivedDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Weight);

                // Any match here can only come from non-finalized manifests, since finalized ones
                // would have removed the driver from the unarrived list.
                var activeUnarrivedQty = activeTrucks
                    .Where(m => unarrivedDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Quantity);

                var activeUnarrivedWeight = activeTrucks
                    .Where(m => unarrivedDrivers.Contains(GetDriverKey(m)))
                    .SelectMany(m => m.Receptions)
                    .SelectMany(r => r.Items)
                    .Where(i => i.ProductId == p.Id)
                    .Sum(i => i.Weight);

                // For example, a baseline of 50 × 0.8 = 40, minus 10 already on active manifests,
                // gives 30; a negative result is clamped to 0.
                predictedIncomingQty = Math.Max(0, (unarrivedProductQty * incomingRatioQty) - activeUnarrivedQty);
                predictedIncomingWeight = Math.Max(0, (unarrivedProductWeight * incomingRatioWeight) - activeUnarrivedWeight);
            }

            // A product seen only in baseline manifests still appears, with zero totals, when its
            // forecast is positive.
            if (totalQty > 0 || (predictedIncomingQty ?? 0) > 0)
            {
                // Math.Round here uses the default midpoint-to-even rounding: whole units for
                // quantity, three decimals for weight.
                result.Add(new
                {
                    ProductId = p.Id,
                    LegacyId = p.LegacyId,
                    ProductName = p.Name,
                    TotalQuantity = totalQty,
                    TotalWeight = totalWeight,
                    ReceivedQuantity = receivedQty,
                    ReceivedWeight = receivedWeight,
                    RemainQuantity = remainQty,
                    RemainWeight = remainWeight,
                    PredictedIncomingQuantity = predictedIncomingQty != null ? Math.Round(predictedIncomingQty.Value, 0) : (decimal?)null,
                    PredictedIncomingWeight = predictedIncomingWeight != null ? Math.Round(predictedIncomingWeight.Value, 3) : (decimal?)null
                });
            }
        }

        // The rows are anonymous types, so LegacyId is read through dynamic binding at run time.
        return result.OrderBy(x => ((dynamic)x).LegacyId).ToList();
    }
}
