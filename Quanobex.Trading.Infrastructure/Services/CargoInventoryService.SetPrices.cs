/*
 * Sets category, minimum, maximum and default prices on a set of cargo items, picked either by
 * explicit ids or by a filter, and can then reprice the sales invoice lines that sell those items.
 * One query is built for the selection, and the items are loaded with their reception and
 * manifest. If any item or its manifest is settled in the legacy system, the whole batch is
 * refused. Prices are rounded to whole units and stored per category as a JSON dictionary on each
 * item, and each field that is set goes through WriteAuditLog first. Touched invoices, manifests
 * and dispatches are flagged for legacy resync, and a single SaveChangesAsync commits them before
 * a notification is broadcast.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoInventoryService : ICargoInventoryService
{
    // =========================================================================
    // عملیات تخصصی و هندل کردن خطاها
    // =========================================================================
    public async Task SetPricesAsync(SetCargoPriceDto input, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("عملیات تغییر گروهی/تکی قیمت‌ها فراخوانی شد. (ApplyMode: {ApplyMode})", input.ApplyMode);

        // 1. بازیابی دیتای انتخاب شده
        var query = _dbContext.CargoItems.AsQueryable();

        // Filter mode needs both the flag and a non-null Filter. If either is missing, the call
        // falls through to the explicit-id branch.
        if (input.ApplyToAllFiltered && input.Filter != null)
        {
            // The reception setting ShowCargoDate decides whether the date range is checked
            // against the manifest's CargoDate or its CreatedAt.
            var settings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
            bool useCargoDate = settings.ShowCargoDate;
            var filter = input.Filter;

            // The preferred bound is used first, with the other field's bound as a fallback, but
            // the comparison always uses the chosen field. For example, with useCargoDate true,
            // CargoDateFrom null and CreatedAtFrom set, the CreatedAtFrom value is compared
            // against CargoDate.
            var fromDate = useCargoDate
                ? filter.CargoDateFrom ?? filter.CreatedAtFrom
                : filter.CreatedAtFrom ?? filter.CargoDateFrom;

            var toDate = useCargoDate
                ? filter.CargoDateTo ?? filter.CreatedAtTo
                : filter.CreatedAtTo ?? filter.CargoDateTo;

            if (fromDate.HasValue)
            {
                query = useCargoDate
                    ? query.Where(x => x.CargoReception.Manifest.CargoDate >= fromDate.Value)
                    : query.Where(x => x.CargoReception.Manifest.CreatedAt >= fromDate.Value);
            }

            if (toDate.HasValue)
            {
                query = useCargoDate
                    ? query.Where(x => x.CargoReception.Manifest.CargoDate <= toDate.Value)
                    : query.Where(x => x.CargoReception.Manifest.CreatedAt <= toDate.Value);
            }

            if (filter.ContractTypes != null && filter.ContractTypes.Any())
            {
                // The filter carries contract types as integers, and they are cast to ContractType
                // here.
                var contractEnums = filter.ContractTypes.Select(c => (ContractType)c).ToList();
                query = query.Where(x => contractEnums.Contains(x.CargoReception.ContractType));
            }
            if (filter.ProductId.HasValue) query = query.Where(x => x.ProductId == filter.ProductId.Value);
            if (!string.IsNullOrWhiteSpace(filter.Title)) query = query.Where(x => x.Title != null && x.Title.Contains(filter.Title));
            if (filter.ShipperId.HasValue) query = query.Where(x => x.CargoReception.SourceId == filter.ShipperId.Value);
            // Status codes map as 1 = open, 2 = closed but not legacy-settled, 3 = legacy-settled.
            // Other codes add no match, so a list made only of unknown codes selects no rows.
            if (filter.Statuses != null && filter.Statuses.Any())
            {
                var wantOpen = filter.Statuses.Contains(1);
                var wantClosed = filter.Statuses.Contains(2);
                var wantSettled = filter.Statuses.Contains(3);

                query = query.Where(x =>
                    (wantOpen && !x.IsClosed && !x.IsSettledInLegacy) ||
                    (wantClosed && x.IsClosed && !x.IsSettledInLegacy) ||
                    (wantSettled && x.IsSettledInLegacy));
            }
        }
        else
        {
            // An empty id list returns early, so nothing is saved, nothing is flagged and no
            // notification is sent.
            if (input.CargoItemIds == null || !input.CargoItemIds.Any())
            {
                _logger.LogWarning("لیست شناسه کالاها برای اعمال قیمت خالی است.");
                return;
            }
            query = query.Where(x => input.CargoItemIds.Contains(x.Id));
        }

        // Reception and Manifest are included so that the settled check and the manifest resync
        // flagging below work on loaded entities.
        var cargoItems = await query
            .Include(i => i.CargoReception)
            .ThenInclude(r => r.Manifest)
            .ToListAsync(cancellationToken);

        // A single settled item or settled manifest aborts the whole call before any price
        // changes, so the batch is all or nothing. This throw happens outside the try block below,
        // so it is not logged there.
        if (cargoItems.Any(i => i.IsSettledInLegacy || (i.CargoReception?.Manifest?.IsSettledInLegacy ?? false)))
        {
            throw new Exception("امکان تغییر قیمت برای بارهایی که صافی آن‌ها بسته شده است وجود ندارد.");
        }

        // Category titles are loaded only to label audit entries. A category id with no title
        // falls back to a label that embeds the id.
        var categoryDict = await _dbContext.CustomerCategories.ToDictionaryAsync(c => c.Id, c => c.Title, cancellationToken);

        // 2. اعمال قیمت‌های جدید روی اقلام
        foreach (var item in cargoItems)
        {
            // CategoryPricesJson maps category id to price. A blank string, or JSON that
            // deserializes to null, starts an empty dictionary.
            var cpDict = !string.IsNullOrWhiteSpace(item.CategoryPricesJson)
                ? JsonSerializer.Deserialize<Dictionary<int, decimal>>(item.CategoryPricesJson) ?? new()
                : new Dictionary<int, decimal>();

            // In inline mode each item takes only its own row. An item with no row keeps its
            // prices, but it is still reserialized at the end of the loop.
            var inlineItem = input.IsInlineEdit && input.InlineItems != null
                ? input.InlineItems.FirstOrDefault(x => x.CargoItemId == item.Id)
                : null;

            // An inline row replaces values outright: a null category price removes that key, and
            // a null min, max or default clears the field.
            if (input.IsInlineEdit && inlineItem != null)
            {
                foreach (var kvp in inlineItem.CategoryPrices)
                {
                    decimal? oldp = cpDict.ContainsKey(kvp.Key) ? cpDict[kvp.Key] : (decimal?)null;
                    // Math.Round(x, 0) uses .NET's default midpoint rounding to even, so 1500.5
                    // becomes 1500 and 1501.5 becomes 1502. Every price written in this method is
                    // rounded this way.
                    decimal? newp = kvp.Value.HasValue ? Math.Round(kvp.Value.Value, 0) : (decimal?)null;
                    string title = categoryDict.ContainsKey(kvp.Key) ? categoryDict[kvp.Key] : $"دسته {kvp.Key}";

                    // The audit call comes before the assignment so that it receives the value
                    // that is being replaced.
                    WriteAuditLog(item, oldp, newp, title);

                    if (newp.HasValue) cpDict[kvp.Key] = newp.Value;
                    else cpDict.Remove(kvp.Key);
                }

                decimal? nMin = inlineItem.MinPrice.HasValue ? Math.Round(inlineItem.MinPrice.Value, 0) : (decimal?)null;
                WriteAuditLog(item, item.MinPrice, nMin, "کف قیمت");
                item.MinPrice = nMin;

                decimal? nMax = inlineItem.MaxPrice.HasValue ? Math.Round(inlineItem.MaxPrice.Value, 0) : (decimal?)null;
                WriteAuditLog(item, item.MaxPrice, nMax, "سقف قیمت");
                item.MaxPrice = nMax;

                decimal? nDef = inlineItem.DefaultPrice.HasValue ? Math.Round(inlineItem.DefaultPrice.Value, 0) : (decimal?)null;
                WriteAuditLog(item, item.DefaultPrice, nDef, "پیش‌فرض");
                item.DefaultPrice = nDef;
            }
            else if (!input.IsInlineEdit)
            {
                // Bulk mode only adds or overwrites. A null value leaves the existing category
                // price alone, so no category can be removed in this mode.
                foreach (var kvp in input.CategoryPrices)
                {
                    if (kvp.Value.HasValue)
                    {
                        decimal val = Math.Round(kvp.Value.Value, 0);
                        decimal? oldVal = cpDict.ContainsKey(kvp.Key) ? cpDict[kvp.Key] : (decimal?)null;
                        string title = categoryDict.ContainsKey(kvp.Key) ? categoryDict[kvp.Key] : $"دسته {kvp.Key}";

                        WriteAuditLog(item, oldVal, val, title);
                        cpDict[kvp.Key] = val;
                    }
                }

                // The min, max and default fields change only when the input supplies them, so
                // omitted fields keep their current values.
                if (input.MinPrice.HasValue)
                {
                    decimal min = Math.Round(input.MinPrice.Value, 0);
                    WriteAuditLog(item, item.MinPrice, min, "کف قیمت");
                    item.MinPrice = min;
                }
                if (input.MaxPrice.HasValue)
                {
                    decimal max = Math.Round(input.MaxPrice.Value, 0);
                    WriteAuditLog(item, item.MaxPrice, max, "سقف قیمت");
                    item.MaxPrice = max;
                }
                if (input.DefaultPrice.HasValue)
                {
                    decimal def = Math.Round(input.DefaultPrice.Value, 0);
                    WriteAuditLog(item, item.DefaultPrice, def, "پیش‌فرض");
                    item.DefaultPrice = def;
                }
            }

            // The dictionary is serialized back for every loaded item, including items this call
            // left unchanged.
            item.CategoryPricesJson = JsonSerializer.Serialize(cpDict);
        }


        // 3. اصلاح فاکتورهای فروش مرتبط (بر اساس ApplyMode)
        var systemSettings = await _settingsService.GetSystemSettingsAsync(cancellationToken);
        decimal roundingStep = systemSettings.AmountRoundingStep;
        // Line totals use at most two weight decimals, even if the setting asks for more.
        int weightDecimals = Math.Min(systemSettings.WeightDecimalPlaces, 2);
        // Any other ApplyMode changes only the cargo items and leaves existing invoices as they
        // are.
        if (input.ApplyMode == PriceApplyMode.ExistingWithoutPriceAndNew || input.ApplyMode == PriceApplyMode.AllInvoices)
        {
            var effectiveCargoIds = cargoItems.Select(i => i.Id).ToList();

            // Invoices whose customer's person has the configured completed-person legacy id are
            // excluded from repricing. A missing setting falls back to a default-constructed
            // LegacySystemCodesDto.
            var completedPersonLegacyId = (await _globalSettingService.GetValueAsync<Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto>("Legacy.SystemCodes", new(), cancellationToken)).CompletedPerson.Id;

            var affectedItemsQuery = _dbContext.SalesInvoiceItems
                .Include(i => i.SalesInvoice).ThenInclude(si => si.Customer).ThenInclude(c => c.Person)
                .Include(i => i.SalesInvoice).ThenInclude(si => si.Payments)
                .Where(i => i.CargoItemId != null && effectiveCargoIds.Contains(i.CargoItemId.Value) && i.SalesInvoice.Status != SalesInvoiceStatus.Canceled &&
                             !(i.SalesInvoice.Customer != null && i.SalesInvoice.Customer.Person.LegacyId == completedPersonLegacyId));

            if (input.ApplyMode == PriceApplyMode.ExistingWithoutPriceAndNew)
            {
                // ExistingWithoutPriceAndNew touches only invoice lines that have no price yet. AllInvoices
                // reprices every matching line.
                affectedItemsQuery = affectedItemsQuery.Where(i => i.Price <= 0);
            }

            // Lines come back with their invoice, customer, person and payments loaded.
            var invoiceItems = await affectedItemsQuery.ToListAsync(cancellationToken);
            // The set de-duplicates invoices by instance. This relies on the tracking context
            // returning one instance per invoice when several of its lines are affected.
            var impactedInvoices = new HashSet<SalesInvoice>();

            foreach (var invItem in invoiceItems)
            {
                // First always finds a match, because the query only returned lines whose
                // CargoItemId is in effectiveCargoIds.
                var cargoItem = cargoItems.First(c => c.Id == invItem.CargoItemId);
                var catId = invItem.SalesInvoice.Customer?.CategoryId;
                // A category price is used when it is positive; otherwise the default price is
                // used. If neither exists, the price is 0 and the line is skipped below.
                decimal newUnitPrice = cargoItem.DefaultPrice ?? 0;

                // Use category-specific price if available, otherwise default
                if (catId.HasValue && !string.IsNullOrWhiteSpace(cargoItem.CategoryPricesJson))
                {
                    var cpDict = JsonSerializer.Deserialize<Dictionary<int, decimal>>(cargoItem.CategoryPricesJson) ?? new();
                    if (cpDict.TryGetValue(catId.Value, out decimal catPrice) && catPrice > 0)
                    {
                        newUnitPrice = catPrice;
                    }
                }

                // Round unit price
                newUnitPrice = Math.Round(newUnitPrice, 0);

                // A line changes only when the new price is positive and differs from its current
                // price, so lines without any resolvable price keep what they have.
                if (newUnitPrice > 0 && invItem.Price != newUnitPrice)
                {
                    invItem.Price = newUnitPrice;

                    // Recalculate line total with net weight calculation and full rounding logic
                    decimal netW = !invItem.IsNetWeight ? Math.Max(0, invItem.Weight - (invItem.Quantity * (cargoItem.PackagingWeight ?? 0))) : invItem.Weight;
                    decimal rawLine = Math.Round(netW, weightDecimals) * newUnitPrice;
                    // For example, a net weight of 12.345 with two decimals rounds to 12.34, which
                    // at a price of 15000 gives 185100. A rounding step of 1000 floors that to
                    // 185000, while a step of 0 or less rounds to a whole unit instead.
                    invItem.LineTotal = roundingStep > 0 ? Math.Floor(rawLine / roundingStep) * roundingStep : Math.Round(rawLine, 0);

                    impactedInvoices.Add(invItem.SalesInvoice);
                }
            }

            foreach (var invoice in impactedInvoices)
            {
                // All of the invoice's lines are loaded so the total also covers lines that this
                // call did not reprice.
                await _dbContext.Entry(invoice).Collection(x => x.Items).LoadAsync(cancellationToken);

                // The total sums every loaded line not flagged IsDeleted, and the status checks
                // below skip deleted lines as well.
                invoice.TotalAmount = invoice.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
                // Clearing IsSyncedToLegacy queues the invoice to be sent to the legacy system
                // again.
                invoice.IsSyncedToLegacy = false;
                // Example: total 100000, discount 5000 and worker fee 2000 give a final amount of
                // 97000. Only completed payments reduce the credit, not the invoice's own
                // worker-fee and discount transactions, which are already in the final amount.
                invoice.FinalAmount = invoice.TotalAmount - invoice.Discount + invoice.WorkerFee;

                // Only successful, undeleted payments count. Payments whose tracking code starts
                // with either invoice-side prefix are skipped.
                decimal paidAmount = invoice.Payments.Where(p => !p.IsDeleted && p.Status == PaymentStatus.Success &&
                    (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))).Sum(p => p.Amount);
                invoice.CreditAmount = invoice.FinalAmount - paidAmount;

                // Apply strict status transitions if not in draft or canceled
                if (invoice.Status != SalesInvoiceStatus.Draft && invoice.Status != SalesInvoiceStatus.Canceled)
                {
                    bool hasZeroQty = invoice.Items.Any(i => !i.IsDeleted && i.Quantity <= 0);
                    bool hasZeroWeight = invoice.Items.Any(i => !i.IsDeleted && i.Weight <= 0);
                    bool hasZeroPrice = invoice.Items.Any(i => !i.IsDeleted && i.Price <= 0);

                    if (hasZeroQty) invoice.Status = SalesInvoiceStatus.NeedsReview;
                    else if (hasZeroWeight) invoice.Status = SalesInvoiceStatus.NoWeight;
                    else if (hasZeroPrice) invoice.Status = SalesInvoiceStatus.NoPrice;
                    else if (invoice.CreditAmount <= 0) invoice.Status = SalesInvoiceStatus.Settled;
                    else if (Math.Abs(invoice.CreditAmount - invoice.FinalAmount) < 1) invoice.Status = SalesInvoiceStatus.Credit;
                    else invoice.Status = SalesInvoiceStatus.PartiallyPaid;
                }
            }
        }

        // 4. علامت‌گذاری اسناد مرتبط برای همگام‌سازی مجدد
        try
        {
            var itemIds = cargoItems.Select(x => x.Id).ToList();

            // Distinct works on manifest instances, so each shared manifest is flagged once.
            foreach (var manifest in cargoItems.Where(x => x.CargoReception?.Manifest != null).Select(x => x.CargoReception.Manifest).Distinct())
            {
                manifest.IsSyncedToLegacy = false;
            }

            // Projecting to CargoDispatch returns tracked dispatch entities, so setting the flag
            // on them is saved by the SaveChangesAsync below.
            var dispatches = await _dbContext.CargoDispatchItems
                .Where(di => itemIds.Contains(di.CargoItemId))
                .Select(di => di.CargoDispatch)
                .Distinct()
                .ToListAsync(cancellationToken);

            foreach (var dispatch in dispatches)
            {
                dispatch.IsSyncedToLegacy = false;
            }

            // One SaveChangesAsync commits cargo items, invoices, manifests and dispatches
            // together. The notification is sent only after it succeeds.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("ذخیره‌سازی قیمت‌ها با موفقیت در دیتابیس انجام شد. اسناد مرتبط در صف همگام‌سازی قرار گرفتند.");
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "PricesUpdated");
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown, so callers still see the original exception.
            _logger.LogError(ex, "خطا در زمان ذخیره قیمت‌های موجودی در دیتابیس.");
            throw;
        }
    }
}
