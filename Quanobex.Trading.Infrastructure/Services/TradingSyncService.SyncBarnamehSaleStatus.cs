using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Synchronizes the legacy settlement state of cargo items and manifests with the
/// sale state of their linked Barnameh records in the legacy database.
/// </summary>
public partial class TradingSyncService : ITradingSyncService
{
    /// <summary>
    /// The three steps are order dependent: unlink, then link, then correct manifests.
    /// </summary>
    public async Task SyncBarnamehSaleStatusAsync(CancellationToken ct)
    {
        try
        {
            // اتصال به دیتابیس بارنامه (لگسی) بر اساس آخرین فعالیت در شرکت
            string connectionString = _legacySqlFactory.GetLatestDatabaseConnection();
            using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
            await connection.OpenAsync(ct);

            // مرحله ۱: فک کردن ارتباط (Unlink) برای بارنامه‌هایی که هنوز وضعیتشان در لگسی PURCHASED است
            // و در ترادینگ به عنوان "تسویه شده" (IsSettledInLegacy = true) علامت خورده‌اند.
            var itemsToUnlink = await _dbContext.CargoItems
                .Include(i => i.CargoReception)
                .ThenInclude(r => r.Manifest)
                .Where(i => i.IsSettledInLegacy && i.LegacyBarnamehId != null)
                .ToListAsync(ct);

            if (itemsToUnlink.Any())
            {
                var settledLegacyIds = itemsToUnlink.Select(i => i.LegacyBarnamehId!.Value).ToList();
                
                var stillSettledLegacyIds = new List<int>();
                // The list is split into chunks of 2000 because Dapper expands IN @Ids into one
                // SQL parameter per id, and SQL Server caps a command at 2100 parameters.
                foreach (var chunk in settledLegacyIds.Chunk(2000))
                {
                    var batchResults = await connection.QueryAsync<int>(
                        "SELECT IdKamiun FROM [Barnameh] WHERE IdKamiun IN @Ids AND ISNULL(SumForosh, 0) <> 0",
                        new { Ids = chunk });
                    stillSettledLegacyIds.AddRange(batchResults);
                }

                // An item is reverted when its Barnameh row is gone or SumForosh is null or zero.
                // In that case the id is missing from the query result.
                var itemsToRevert = itemsToUnlink
                    .Where(i => !stillSettledLegacyIds.Contains(i.LegacyBarnamehId!.Value))
                    .ToList();

                foreach (var item in itemsToRevert)
                {
                    item.IsSettledInLegacy = false;
                    
                    // One unsettled item is enough to clear its manifest, because a manifest
                    // counts as settled only when all of its items are.
                    if (item.CargoReception?.Manifest is not null)
                    {
                        item.CargoReception.Manifest.IsSettledInLegacy = false;
                    }
                }

                // This save persists the reverts before step 2 reads items with IsSettledInLegacy
                // false. Reverted items can therefore be settled again in the same run.
                await _dbContext.SaveChangesAsync(ct);
            }

            // مرحله ۲: نوار رسمی کردن (Link) برای بارنامه‌هایی که در لگسی تسویه/فروش رفته‌اند (SumForosh <> 0).
            var unsyncedItems = await _dbContext.CargoItems
                .Include(i => i.CargoReception)
                .ThenInclude(r => r.Manifest)
                .Where(i => !i.IsSettledInLegacy && i.LegacyBarnamehId != null)
                .ToListAsync(ct);

            if (unsyncedItems.Any())
            {
                var legacyIds = unsyncedItems.Select(i => i.LegacyBarnamehId!.Value).ToList();

                // کوئری چانک‌شده بر روی دیتابیس لگسی برای شناسایی فروش/تسویه بارنامه‌ها (SumForosh <> 0)
                var newlySettledLegacyIds = new List<int>();
                foreach (var chunk in legacyIds.Chunk(2000))
                {
                    var batchResults = await connection.QueryAsync<int>(
                        "SELECT IdKamiun FROM [Barnameh] WHERE IdKamiun IN @Ids AND ISNULL(SumForosh, 0) <> 0",
                        new { Ids = chunk });
                    newlySettledLegacyIds.AddRange(batchResults);
                }

                var itemsToSettle = unsyncedItems
                    .Where(i => newlySettledLegacyIds.Contains(i.LegacyBarnamehId!.Value))
                    .ToList();

                foreach (var item in itemsToSettle)
                {
                    item.IsSettledInLegacy = true;

                    // اگر ۱۰۰٪ از بارنامه‌های مرتبط با یک محموله در لگسی تسویه شده بودند،
                    // کل محموله نیز در ترادینگ به IsSettledInLegacy = true علامت می‌خورد.
                    if (item.CargoReception?.Manifest is not null)
                    {
                        var manifestId = item.CargoReception.ManifestId;
                        // This runs one query per settled item, so a manifest with n newly settled
                        // items is loaded n times.
                        var allItemsOfManifest = await _dbContext.CargoItems
                            .Where(x => x.CargoReception.ManifestId == manifestId)
                            .ToListAsync(ct);

                        // The query returns the tracked instances, so items settled earlier in this
                        // pass or in an earlier run both count as settled here.
                        if (allItemsOfManifest.All(x => x.IsSettledInLegacy))
                        {
                            item.CargoReception.Manifest.IsSettledInLegacy = true;
                        }
                    }
                }
            }

            // مرحله ۳: اصلاح کل محموله‌هایی که قبلاً اشتباهاً به حالت تسویه شده رفته بودند
            var settledManifests = await _dbContext.CargoManifests
                .Where(m => m.IsSettledInLegacy && m.Receptions.SelectMany(r => r.Items).Any(i => !i.IsSettledInLegacy))
                .ToListAsync(ct);

            if (settledManifests.Any())
            {
                foreach (var m in settledManifests)
                {
                    m.IsSettledInLegacy = false;
                }
            }

            await _dbContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // All failures, including cancellation, are only logged, and any change not yet saved
            // is dropped.
            _logger.LogWarning(ex, "خطا در بروزرسانی وضعیت صافی بارها از سیستم لگسی.");
        }
    }
}
