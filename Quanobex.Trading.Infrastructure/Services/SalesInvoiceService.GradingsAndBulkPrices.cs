/*
 * Fills grading fields on customer pricing rows and applies bulk price and comment edits to sales
 * invoice lines and dispatch lines. For grading, each row first takes the grading stored for its
 * own cargo item, loaded in one EF query. Rows still without one, and with a shipper, then take
 * the latest grading of the same shipper and product from an earlier cargo, found by one raw SQL
 * Server batch. The bulk update edits tracked invoice and dispatch entities, recomputes invoice
 * totals and status, marks edited documents unsynced, and saves all of it in one SaveChangesAsync
 * call at the end.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    // نقشه‌بردار جامع و عالی امتیاز استعلام یک پارچه (SQL-Native Optimized)
    private async Task ApplyGradingsToCustomerPricingItemsAsync(
        List<CustomerPricingItemDto> pagedData,
        CancellationToken ct)
    {
        // An empty page returns at once, so no query is built or sent.
        if (!pagedData.Any()) return;

        // The dictionary below is keyed by CargoItemId, so the code expects at most one grading
        // per cargo item; ToDictionaryAsync throws if two share a key.
        var cargoItemIds = pagedData.Select(x => x.CargoItemId).Distinct().ToList();

        // ۱. استعلام ساده برای دریافت گریدهای دقیقاً متعلق به صفحه جاری
        var exactGradings = await _dbContext.CargoItemGradings
            .Include(g => g.Details)
                .ThenInclude(d => d.Parameter)
            .Where(g => cargoItemIds.Contains(g.CargoItemId))
            .ToDictionaryAsync(g => g.CargoItemId, ct);

        foreach (var row in pagedData)
        {
            if (exactGradings.TryGetValue(row.CargoItemId, out var grading))
            {
                row.GradingScore = grading.Score;
                row.CalculatedScore = grading.CalculatedScore;
                // The negative detail values name the grading's failed parameters, joined with the
                // Persian comma. If no detail is negative the field is null, not an empty string.
                row.GradingParameters = grading.Details.Any(d => d.Value < 0) 
                    ? string.Join("، ", grading.Details.Where(d => d.Value < 0).Select(d => d.Parameter.Title)) 
                    : null;
                row.GradingDate = grading.CreatedAt;
                row.IsGradingInherited = false;
            }
        }

        // ۲. یافتن محموله‌هایی که گرید دقیق ندارند و فروشنده دارند (برای استعلام ثانویه)
        var unresolvedItems = pagedData
            .Where(x => !exactGradings.ContainsKey(x.CargoItemId) && x.ShipperId.HasValue)
            .GroupBy(x => x.CargoItemId)
            .Select(g => g.First())
            .ToList();

        // If every row has its own grading or no shipper, the raw query is skipped.
        if (!unresolvedItems.Any()) return;

        // ۳. ساخت کوئری داینامیک انبوه به کمک SQL Native (خاص SQL Server)
        var sqlBuilder = new System.Text.StringBuilder();
        // One numbered parameter set (_0, _1, …) per unresolved item keeps each UNION ALL branch
        // bound to its own values inside a single command.
        var dynParams = new List<Microsoft.Data.SqlClient.SqlParameter>();

        int i = 0;
        foreach (var item in unresolvedItems)
        {
            // UNION ALL goes only between branches, so N items give N SELECTs joined by N−1
            // unions.
            if (i > 0)
            {
                sqlBuilder.AppendLine(" UNION ALL ");
            }

            // Each branch returns at most one row: the grading of another cargo item with the same
            // source and product, whose manifest date (CargoDate, else CreatedAt) is on or before
            // the requested date. Manifests with Status 3 are excluded. Ties on date go to the
            // highest grading Id. FOR XML PATH('') joins the negative parameter titles, each
            // followed by "، ", so the text keeps a trailing separator that is trimmed later.
            sqlBuilder.AppendLine($@"
                    SELECT * FROM (
                        SELECT TOP 1 
                            @Cid_{i} AS RequestedCargoItemId,
                            cig.Score,
                            cig.CalculatedScore,
                            cig.CreatedAt,
                            (SELECT p.Title + N'، ' 
                             FROM [Trading].[CargoItemGradingDetails] d 
                             INNER JOIN [Trading].[ProductGradingParameters] p ON d.ParameterId = p.Id 
                             WHERE d.CargoItemGradingId = cig.Id AND d.Value < 0 
                             FOR XML PATH('')) AS GradingParameters
                        FROM [Trading].[CargoItemGradings] cig
                        INNER JOIN [Trading].[CargoItems] ci ON cig.CargoItemId = ci.Id
                        INNER JOIN [Trading].[CargoReceptions] cr ON ci.CargoReceptionId = cr.Id
                        INNER JOIN [Trading].[CargoManifests] cm ON cr.ManifestId = cm.Id
                        WHERE cr.SourceId = @Sid_{i} 
                          AND ci.ProductId = @Pid_{i}
                          AND cm.Status != 3
                          AND ISNULL(cm.CargoDate, cm.CreatedAt) <= @Date_{i}
                          AND ci.Id != @Cid_{i}
                        ORDER BY ISNULL(cm.CargoDate, cm.CreatedAt) DESC, cig.Id DESC
                    ) AS T{i}
                ");

            dynParams.Add(new Microsoft.Data.SqlClient.SqlParameter($"@Cid_{i}", item.CargoItemId));
            dynParams.Add(new Microsoft.Data.SqlClient.SqlParameter($"@Sid_{i}", item.ShipperId!.Value));
            dynParams.Add(new Microsoft.Data.SqlClient.SqlParameter($"@Pid_{i}", item.ProductId));
            // The cut-off date is the row's CargoDate when present, otherwise its ReceptionDate.
            dynParams.Add(new Microsoft.Data.SqlClient.SqlParameter($"@Date_{i}", item.CargoDate.HasValue ? item.CargoDate.Value : item.ReceptionDate));

            i++;
        }

        var inheritedResults = new List<InheritedGradingTempDto>();
        var gradingDbConnection = _dbContext.Database.GetDbConnection();
        // The connection is shared with the DbContext. It is opened here only if it was closed,
        // and the finally block closes it only in that case, so a connection EF already holds open
        // stays open.
        bool wasClosedLocal = gradingDbConnection.State == System.Data.ConnectionState.Closed;

        try
        {
            if (wasClosedLocal)
            {
                await gradingDbConnection.OpenAsync(ct);
            }

            using var command = gradingDbConnection.CreateCommand();
            command.CommandText = sqlBuilder.ToString();
            foreach (var sqlParam in dynParams)
            {
                command.Parameters.Add(sqlParam);
            }

            // Items with no earlier matching grading return no row, so the reader can yield fewer
            // rows than unresolved items.
            using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Null Score or CalculatedScore becomes 0. CreatedAt is read without a null check
                // because each returned row comes from an existing grading.
                inheritedResults.Add(new InheritedGradingTempDto
                {
                    RequestedCargoItemId = reader.GetInt32(reader.GetOrdinal("RequestedCargoItemId")),
                    Score = reader.IsDBNull(reader.GetOrdinal("Score")) ? 0 : reader.GetDecimal(reader.GetOrdinal("Score")),
                    CalculatedScore = reader.IsDBNull(reader.GetOrdinal("CalculatedScore")) ? 0 : reader.GetDecimal(reader.GetOrdinal("CalculatedScore")),
                    CreatedAt = reader.GetDateTime(reader.GetOrdinal("CreatedAt")),
                    GradingParameters = reader.IsDBNull(reader.GetOrdinal("GradingParameters")) ? null : reader.GetString(reader.GetOrdinal("GradingParameters")),
                });
            }
        }
        finally
        {
            if (wasClosedLocal)
            {
                await gradingDbConnection.CloseAsync();
            }
        }

        // ۴. نگاشت و تزریق نتایج به حافظه موقت (Dictionary)
        var inheritedDict = inheritedResults.ToDictionary(x => x.RequestedCargoItemId);

        // RequestedCargoItemId is unique because unresolved items were grouped by CargoItemId and
        // each branch returns TOP 1, so the dictionary holds one entry per item. Rows are walked
        // again here so duplicate rows for the same cargo item all receive the inherited values.
        foreach (var row in pagedData.Where(x => !exactGradings.ContainsKey(x.CargoItemId) && x.ShipperId.HasValue))
        {
            if (inheritedDict.TryGetValue(row.CargoItemId, out var inheritedGrading))
            {
                row.GradingScore = inheritedGrading.Score;
                row.CalculatedScore = inheritedGrading.CalculatedScore;
                // TrimEnd removes the trailing spaces and Persian commas left by FOR XML PATH
                // concatenation.
                row.GradingParameters = inheritedGrading.GradingParameters?.TrimEnd(' ', '،');
                row.GradingDate = inheritedGrading.CreatedAt;
                row.IsGradingInherited = true;
            }
        }
    }

    /// <summary>
    /// Invoice lines and dispatch lines are handled in separate passes chosen by DocumentType.
    /// Requests with any other type, or with an Id that matches no row, are skipped without error.
    /// </summary>
    public async Task UpdateCustomerPricesBulkAsync(BulkUpdateCustomerPriceDto input, CancellationToken ct = default)
    {
        var sysSettings = await _settingsService.GetSystemSettingsAsync(ct);
        // Billable weight is rounded to the configured decimals, but never to more than 2.
        int wDecimals = Math.Min(sysSettings.WeightDecimalPlaces, 2);

        // ۱. پردازش فاکتورهای فروش
        foreach (var req in input.Items.Where(i => i.DocumentType == "Invoice"))
        {
            // The invoice's Items and Payments are loaded so totals and status can be recomputed
            // in memory. This tracked line is the same instance found in Items, so its new
            // LineTotal is counted in the sum below.
            var item = await _dbContext.SalesInvoiceItems
                .Include(x => x.SalesInvoice).ThenInclude(si => si.Items)
                .Include(x => x.SalesInvoice).ThenInclude(si => si.Payments)
                .Include(x => x.CargoItem)
                .FirstOrDefaultAsync(x => x.Id == req.Id, ct);

            if (item != null)
            {
                bool hasChanges = false;

                // بروزرسانی قیمت و ثبت در تاریخچه لاگ
                if (req.UpdatePrice && item.Price != Math.Round(req.NewPrice, 0))
                {
                    // The price log is a JSON array. Earlier entries are read back and written out
                    // again with the new entry appended, and an empty or null log starts a new
                    // list.
                    var logs = string.IsNullOrWhiteSpace(item.PriceTrackingLog)
                        ? new List<object>()
                        : JsonSerializer.Deserialize<List<object>>(item.PriceTrackingLog) ?? new List<object>();

                    // Each entry records the time ("HH:mm" plus the Persian date) as value and the
                    // rounded price as label.
                    var nowTimeTehran = TrueAppTime.TehranTime;
                    var nowStr = nowTimeTehran.ToString("HH:mm") + " " + nowTimeTehran.ToPersianDateString();

                    logs.Add(new { value = nowStr, label = Math.Round(req.NewPrice, 0) });

                    item.PriceTrackingLog = JsonSerializer.Serialize(logs);
                    item.Price = Math.Round(req.NewPrice, 0); // 🛡️ گرد سازی عدد ریالی
                    
                    // Gross weight loses Quantity × PackagingWeight, floored at zero. For example,
                    // weight 100, quantity 10 and packaging 0.5 give 95. A missing CargoItem
                    // counts as zero packaging.
                    decimal finalBillableWeight = item.IsNetWeight 
                        ? item.Weight 
                        : Math.Max(0, item.Weight - (item.Quantity * (item.CargoItem?.PackagingWeight ?? 0)));
                    finalBillableWeight = Math.Round(finalBillableWeight, wDecimals);

                    var rawLineTotal = item.Price * finalBillableWeight;
                    // With a positive rounding step the total is floored to a multiple of that
                    // step: price 12345 × 95 = 1,172,775, and a step of 1000 gives 1,172,000.
                    // Without a step it is rounded to a whole number.
                    item.LineTotal = sysSettings.AmountRoundingStep > 0 ? Math.Floor(rawLineTotal / sysSettings.AmountRoundingStep) * sysSettings.AmountRoundingStep : Math.Round(rawLineTotal, 0);
                    hasChanges = true;
                }

                if (req.UpdateComment && item.Comment != req.NewComment)
                {
                    item.Comment = req.NewComment;
                    hasChanges = true;
                }

                // محاسبه مجدد کل فاکتور و تسویه تراز در صورت هرگونه تغییر
                if (hasChanges)
                {
                    // ۱. بازمحاسبه مبلغ کل فاکتور از آیتم‌های غیر حذف‌شده
                    item.SalesInvoice.TotalAmount = item.SalesInvoice.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
                    // FinalAmount adds WorkerFee to the line total and subtracts Discount.
                    item.SalesInvoice.FinalAmount = item.SalesInvoice.TotalAmount - item.SalesInvoice.Discount + item.SalesInvoice.WorkerFee;

                    // ۲. محاسبه مجموع پرداخت‌های ثبت‌شده و قطعی فاکتور
                    // The invoice's own worker-fee and discount transactions are already in
                    // FinalAmount and are not payments.
                    var totalPaidReceived = item.SalesInvoice.Payments
                        .Where(p => !p.IsDeleted && p.Status == PaymentStatus.Success &&
                                    (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_"))))
                        .Sum(p => p.Amount);

                    // ۳. بازمحاسبه مانده فاکتور
                    item.SalesInvoice.CreditAmount = item.SalesInvoice.FinalAmount - totalPaidReceived;

                    // ۴. بازمحاسبه وضعیت فاکتور در صورت لزوم (حفظ حالت‌های مالی بسته و لغوشده)
                    if (item.SalesInvoice.Status != SalesInvoiceStatus.Settled && item.SalesInvoice.Status != SalesInvoiceStatus.Canceled)
                    {
                        // A Settled or Canceled invoice keeps its status even though its amounts
                        // change. Otherwise an invoice with no undeleted lines becomes Canceled.
                        if (!item.SalesInvoice.Items.Any(i => !i.IsDeleted))
                        {
                            item.SalesInvoice.Status = SalesInvoiceStatus.Canceled;
                        }
                        else
                        {
                            // These flags test for values ≤ 0, so a zero quantity, weight or price
                            // also sets them.
                            bool hasNegativeQty = item.SalesInvoice.Items.Any(i => !i.IsDeleted && i.Quantity <= 0);
                            bool hasNegativeWeight = item.SalesInvoice.Items.Any(i => !i.IsDeleted && i.Weight <= 0);
                            bool hasNegativePrice = item.SalesInvoice.Items.Any(i => !i.IsDeleted && i.Price <= 0);

                            // Checks run in order of priority: line problems come first, then
                            // balance with a tolerance of 1. For example, with FinalAmount
                            // 1,000,000 and nothing paid, the credit is 1,000,000, which is within
                            // 1 of FinalAmount, so the status is Credit. With 400,000 paid it
                            // becomes PartiallyPaid. A credit of −5 gives Overpaid, and a credit
                            // of 0.5 gives Settled.
                            if (hasNegativeQty)
                                item.SalesInvoice.Status = SalesInvoiceStatus.NeedsReview;
                            else if (hasNegativeWeight)
                                item.SalesInvoice.Status = SalesInvoiceStatus.NoWeight;
                            else if (hasNegativePrice)
                                item.SalesInvoice.Status = SalesInvoiceStatus.NoPrice;
                            else if (item.SalesInvoice.CreditAmount < -1)
                                item.SalesInvoice.Status = SalesInvoiceStatus.Overpaid;
                            else if (item.SalesInvoice.CreditAmount <= 1)
                                item.SalesInvoice.Status = SalesInvoiceStatus.Settled;
                            else if (Math.Abs(item.SalesInvoice.CreditAmount - item.SalesInvoice.FinalAmount) < 1) 
                                item.SalesInvoice.Status = SalesInvoiceStatus.Credit;
                            else 
                                item.SalesInvoice.Status = SalesInvoiceStatus.PartiallyPaid;
                        }
                    }
                    // Any change, even one to the comment only, marks the invoice for resync to
                    // the legacy side.
                    item.SalesInvoice.IsSyncedToLegacy = false;
                }
            }
        }

        // ۲. پردازش برگه‌های تخلیه
        foreach (var req in input.Items.Where(i => i.DocumentType == "Dispatch"))
        {
            var dispatchItem = await _dbContext.CargoDispatchItems
                .Include(x => x.CargoItem)
                .Include(x => x.CargoDispatch)
                .FirstOrDefaultAsync(x => x.Id == req.Id, ct);

            if (dispatchItem != null)
            {
                bool hasChanges = false;

                // Dispatch lines change only price and log. No line total or dispatch total is
                // recomputed here.
                if (req.UpdatePrice && dispatchItem.Price != Math.Round(req.NewPrice, 0))
                {
                    var logs = string.IsNullOrWhiteSpace(dispatchItem.PriceTrackingLog)
                        ? new List<object>()
                        : JsonSerializer.Deserialize<List<object>>(dispatchItem.PriceTrackingLog) ?? new List<object>();

                    var nowTimeTehran = TrueAppTime.TehranTime;
                    var nowStr = nowTimeTehran.ToString("HH:mm") + " " + nowTimeTehran.ToPersianDateString();

                    logs.Add(new { value = nowStr, label = Math.Round(req.NewPrice, 0) });

                    dispatchItem.PriceTrackingLog = JsonSerializer.Serialize(logs);
                    dispatchItem.Price = Math.Round(req.NewPrice, 0);
                    hasChanges = true;
                }

                if (hasChanges)
                {
                    // Only the parent dispatch carries the sync flag, so it is cleared there.
                    dispatchItem.CargoDispatch.IsSyncedToLegacy = false;
                }
            }
        }

        // All invoice and dispatch edits in the request are saved by this single call. Nothing is
        // written before it, so a cancellation or error earlier leaves the database unchanged.
        await _dbContext.SaveChangesAsync(ct);
    }
}
