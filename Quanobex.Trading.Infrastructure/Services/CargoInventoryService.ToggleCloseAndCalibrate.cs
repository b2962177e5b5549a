/*
 * Manages the open/closed state and remaining stock of individual cargo items, and maps them to
 * list rows. ToggleCloseStatusAsync runs under a per-item in-process semaphore and a database
 * transaction with a row lock. Closing can bill leftover stock as a line on today's automatic
 * sales invoice for a configured legacy "completed" person. Reopening restores that line's amounts
 * to the item and removes the line. CalibrateCargoInventoryAsync recomputes an item's remainders
 * and closed flag directly in SQL from all recorded consumption. IsManuallyClosed, set by the
 * toggle, is what keeps a manually closed item closed during calibration.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoInventoryService : ICargoInventoryService
    {
        /// <summary>
        /// One semaphore per cargo item id, created on first use and shared by every instance in
        /// the process, so concurrent toggles on the same item run one after another while
        /// different items proceed in parallel.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _inventoryLocks = new();


        /// <summary>
        /// Expects x.CargoReception and its Manifest to be loaded. A manifest linked to a location
        /// transfer gets the transfer label whatever the contract type, and any contract type not
        /// matched explicitly falls to the last label. ProductLegacyId runs a separate database
        /// lookup on each call when ProductId is positive, and is 0 otherwise. The shipper counts
        /// as temporary only when there is no SourceId and a non-blank temporary name.
        /// </summary>
        private CargoInventoryListDto MapToCargoInventoryListDto(CargoItem x) => new CargoInventoryListDto
        {
            Id = x.Id,
            ManifestId = x.CargoReception.ManifestId,
            LocationTransferId = x.CargoReception.Manifest.LocationTransferId,
            ContractType = x.CargoReception.Manifest.LocationTransferId.HasValue ? "انتقالی" :
                           x.CargoReception.ContractType == ContractType.Purchase ? "خرید" :
                           x.CargoReception.ContractType == ContractType.Consignment ? "امانی" :
                           x.CargoReception.ContractType == ContractType.PricedConsignment ? "امانی فی‌دار" : "شراکتی",
            ProductLegacyId = x.ProductId > 0
                                ? _dbContext.Products.Where(p => p.Id == x.ProductId)
                                             .Select(p => p.LegacyId)
                                             .FirstOrDefault()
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
        };

        /// <summary>
        /// Flips an item between open and closed and persists the side effects atomically. A
        /// missing id does nothing: no changes are saved and the lock is still released.
        /// </summary>
        public async Task ToggleCloseStatusAsync(int id, CancellationToken cancellationToken = default)
        {
            var @lock = _inventoryLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            // Waiting honours the cancellation token before the try block, so a cancelled wait
            // never reaches the Release in finally.
            await @lock.WaitAsync(cancellationToken);
            try
            {
                // Disposing this transaction without a commit rolls it back. That covers the early
                // exception for legacy-settled items and the case where the item is not found.
                using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

                _logger.LogInformation("درخواست تغییر وضعیت (باز/بسته) برای کالای {CargoItemId}", id);


                // Takes an update row lock inside the transaction so other processes, which the
                // in-memory semaphore cannot see, block on this row until commit or rollback.
                await _dbContext.Database.ExecuteSqlInterpolatedAsync($"SELECT Id FROM [Trading].[CargoItems] WITH (UPDLOCK, ROWLOCK) WHERE Id = {id}", cancellationToken);


                // Loads the whole manifest graph, including sibling receptions and their items, so
                // the manifest-level steps below work on tracked data. AsSplitQuery issues one SQL
                // query per include instead of a single joined result multiplied across the
                // collections.
                var item = await _dbContext.CargoItems
                            .Include(ci => ci.CargoReception)
                                .ThenInclude(cr => cr.Manifest)
                                    .ThenInclude(m => m.Receptions)
                                        .ThenInclude(r => r.Items)
                            .AsSplitQuery()
                            .FirstOrDefaultAsync(ci => ci.Id == id, cancellationToken);

                if (item != null)
                {
                    // An item is frozen if either the item itself or its manifest is marked
                    // settled in the legacy system.
                    if (item.IsSettledInLegacy || (item.CargoReception?.Manifest?.IsSettledInLegacy ?? false))
                    {
                        throw new Exception("وضعیت کالایی که صافی آن در سیستم حسابداری بسته شده است، قابل تغییر نیست.");
                    }

                    bool closingNow = !item.IsClosed;

                    if (closingNow)
                    {
                        // Leftover stock is billed only when neither remainder is negative and at
                        // least one is positive, except that a weight-based item received with no
                        // weight may carry a negative weight remainder; an overdrawn or empty item
                        // closes with no invoice line.
                        if (item.RemainQuantity >= 0 && (item.RemainWeight >= 0 || (item.ControlMethod == InventoryControlMethod.Weight && item.Weight == 0)) && (item.RemainQuantity > 0 || item.RemainWeight > 0))
                        {
                            // Auto-invoicing happens only when this setting is on. Otherwise the
                            // item just closes and keeps its remainders.
                            var settings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
                            if (settings.AutoInvoiceOnClose)
                            {
                                decimal defaultPrice = settings.AutoInvoiceDefaultPrice;

                                decimal estimatedRemainWgt = item.RemainWeight;
                                // A weight-controlled item received with weight 0 has no real
                                // remaining weight, so the weight is estimated from consumption.
                                // For example, Quantity 10, RemainQuantity 4 and RemainWeight -120
                                // give consumedQty 6 and 20 per unit, so the estimate is 4 × 20 =
                                // 80. With nothing consumed there is no rate, and the estimate is
                                // 0.
                                if (item.ControlMethod == InventoryControlMethod.Weight && item.Weight == 0)
                                {
                                    decimal consumedQty = item.Quantity - item.RemainQuantity;
                                    decimal absRemainWgt = Math.Abs(item.RemainWeight);
                                    if (consumedQty > 0)
                                    {
                                        decimal netWgtPerUnit = absRemainWgt / consumedQty;
                                        estimatedRemainWgt = item.RemainQuantity * netWgtPerUnit;
                                    }
                                    else
                                    {
                                        estimatedRemainWgt = 0;
                                    }
                                }

                                
                                // Falls back to a new empty DTO when the setting is absent.
                                // CompletedPerson.Id is the legacy id that identifies the customer
                                // for close invoices.
                                LegacySystemCodesDto legacyCodes = await _globalSettingService.GetValueAsync("Legacy.SystemCodes", new LegacySystemCodesDto(), cancellationToken);

                                var customer = await _dbContext.Customers.Include(c => c.Person).FirstOrDefaultAsync(c => c.Person.LegacyId == legacyCodes.CompletedPerson.Id, cancellationToken);
                                // Finds or creates the person and customer for that legacy id.
                                // Saving here, inside the open transaction, assigns customer.Id
                                // before it is used in the invoice query and the new invoice.
                                if (customer == null)
                                {
                                    var defaultPerson = await _dbContext.Persons.FirstOrDefaultAsync(p => p.LegacyId == legacyCodes.CompletedPerson.Id, cancellationToken);
                                    if (defaultPerson == null)
                                    {
                                        defaultPerson = new Person { FullName = legacyCodes.CompletedPerson.Title, LegacyId = legacyCodes.CompletedPerson.Id, IsSyncedToLegacy = false };
                                        _dbContext.Persons.Add(defaultPerson);
                                    }
                                    customer = new Customer { Person = defaultPerson, Type = CustomerType.WalkIn };
                                    _dbContext.Customers.Add(customer);
                                    await _dbContext.SaveChangesAsync(cancellationToken);
                                }

                                // Today is the Tehran calendar day. The end bound is one tick
                                // before the next midnight, so the inclusive comparison does not
                                // reach into tomorrow.
                                var todayStart = TrueAppTime.TehranTime.Date;
                                var todayEnd = todayStart.AddDays(1).AddTicks(-1);
                                // Reuses the first saved invoice created today for this customer,
                                // so every close on the same day adds lines to one invoice.
                                var todayInvoice = await _dbContext.SalesInvoices
                                    .Include(x => x.Items)
                                    .FirstOrDefaultAsync(x => x.CustomerId == customer.Id && x.CreatedAt >= todayStart && x.CreatedAt <= todayEnd && x.Status == SalesInvoiceStatus.Saved, cancellationToken);

                                if (todayInvoice == null)
                                {
                                    var tradingSettings = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
                                    // Query filters are ignored so codes on rows hidden by global
                                    // filters are still counted when the next daily code is
                                    // generated.
                                    var newCode = await _dbContext.SalesInvoices.IgnoreQueryFilters().Select(x => x.InvoiceCode).GenerateNextDailyCodeAsync(3, tradingSettings.CodeDigits, cancellationToken);
                                    todayInvoice = new SalesInvoice
                                    {
                                        LocationId = item.LocationId,
                                        InvoiceCode = newCode,
                                        CustomerId = customer.Id,
                                        Status = SalesInvoiceStatus.Saved,
                                        CreatedAt = TrueAppTime.TehranTime,
                                        IsSingleSale = false,
                                        Note = "ایجاد خودکار بابت بستن بار"
                                    };
                                    _dbContext.SalesInvoices.Add(todayInvoice);
                                }

                                // The line bills the whole remaining quantity and the estimated
                                // weight clamped at zero, with gross and net weight equal.
                                decimal jsonQty = item.RemainQuantity;
                                decimal jsonGrossWgt = Math.Max(0, estimatedRemainWgt);
                                decimal jsonNetWgt = jsonGrossWgt;
                                decimal targetTotalPrice = defaultPrice;

                                // The fixed total price is spread over net weight when there is
                                // any, and over quantity otherwise. For example, 1,000,000 over 80
                                // weight gives a unit price of 12,500; over 4 units with no weight
                                // it gives 250,000. A zero base gives price 0, while LineTotal
                                // still carries the full default price.
                                decimal calculationBase = jsonNetWgt > 0 ? jsonNetWgt : jsonQty;
                                decimal finalItemPrice = calculationBase > 0 ? Math.Round((targetTotalPrice / calculationBase), 4) : 0;

                                todayInvoice.Items.Add(new SalesInvoiceItem
                                {
                                    CargoItemId = item.Id,
                                    ProductId = item.ProductId,
                                    Quantity = jsonQty,
                                    Weight = jsonGrossWgt,
                                    IsNetWeight = true,
                                    NetWeight = jsonNetWgt,
                                    GrossWeight = jsonGrossWgt,
                                    Price = finalItemPrice,
                                    LineTotal = targetTotalPrice,
                                    Comment = "بستن موجودی"
                                });

                                // The line total is added to the running total. Final amount is
                                // recomputed as total minus discount plus worker fee, and the
                                // whole final amount is recorded as credit.
                                todayInvoice.TotalAmount += targetTotalPrice;
                                todayInvoice.FinalAmount = todayInvoice.TotalAmount - todayInvoice.Discount + todayInvoice.WorkerFee;
                                todayInvoice.CreditAmount = todayInvoice.FinalAmount;

                                // Clearing the flag and stamping the time marks the invoice as
                                // needing resync with the legacy system.
                                todayInvoice.IsSyncedToLegacy = false;
                                todayInvoice.SyncedAt = TrueAppTime.TehranTime;

                                // Removes the billed quantity and weight from the item's
                                // remainders.
                                item.DecreaseInventory(jsonQty, jsonGrossWgt, true);
                            }
                        }
                    }

                    if (closingNow)
                    {
                        item.IsClosed = true;
                        // IsManuallyClosed is what makes CalibrateCargoInventoryAsync keep this
                        // item closed regardless of its remainders.
                        item.IsManuallyClosed = true;

                        var cargoSettings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
                        if (cargoSettings.AutoFixBaseValuesOnClose)
                        {
                            // The manifest is flagged for legacy resync only when finalizing
                            // actually changed a value on the item.
                            bool fixedAnyItem = item.FinalizeBaseValues(isManualClose: true);

                            if (fixedAnyItem)
                            {
                                if (item.CargoReception?.Manifest != null)
                                {
                                    item.CargoReception.Manifest.IsSyncedToLegacy = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Both flags are cleared, so a later calibration decides the closed state
                        // from the remainders again.
                        item.IsClosed = false;
                        item.IsManuallyClosed = false;

                        // As on close, the manifest is flagged for resync only when reverting
                        // changed something.
                        bool revertedAnyItem = item.RevertSystemFixedValues();
                        if (revertedAnyItem)
                        {
                            if (item.CargoReception?.Manifest != null)
                            {
                                item.CargoReception.Manifest.IsSyncedToLegacy = false;
                            }
                        }

                        LegacySystemCodesDto legacyCodes = await _globalSettingService.GetValueAsync("Legacy.SystemCodes", new LegacySystemCodesDto(), cancellationToken);

                        // Finds the line the close created: a non-canceled invoice line for this
                        // item whose customer is the configured completed person. Only the first
                        // match is handled.
                        var completedInvoiceItem = await _dbContext.SalesInvoiceItems
                            .Include(i => i.SalesInvoice)
                                .ThenInclude(si => si.Customer)
                                    .ThenInclude(c => c.Person)
                            .Where(i => i.CargoItemId == id && i.SalesInvoice.Customer != null && i.SalesInvoice.Customer.Person.LegacyId == legacyCodes.CompletedPerson.Id && i.SalesInvoice.Status != SalesInvoiceStatus.Canceled)
                            .FirstOrDefaultAsync(cancellationToken);

                        if (completedInvoiceItem is not null)
                        {
                            var invoice = completedInvoiceItem.SalesInvoice;

                            // The billed quantity and weight go back into the remainders, undoing
                            // the deduction made on close.
                            item.RemainQuantity += completedInvoiceItem.Quantity;
                            item.RemainWeight += completedInvoiceItem.Weight;

                            // A line already pushed to the legacy system has a positive Mizan id,
                            // and its removal there is queued.
                            if (completedInvoiceItem.LegacyMizanId is > 0)
                            {
                                _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue
                                {
                                    EntityType = "Mizan",
                                    LegacyId = completedInvoiceItem.LegacyMizanId.Value
                                });
                            }

                            _dbContext.SalesInvoiceItems.Remove(completedInvoiceItem);

                            // The count runs against the database, where the removed line still
                            // exists until SaveChanges, so that line is excluded by id.
                            bool isInvoiceEmpty = await _dbContext.SalesInvoiceItems
                                .CountAsync(i => i.SalesInvoiceId == invoice.Id && i.Id != completedInvoiceItem.Id, cancellationToken) == 0;

                            if (isInvoiceEmpty)
                            {
                                // An empty invoice is deleted, and its legacy document is queued
                                // for deletion when it had been synced.
                                if (invoice.LegacyPardarId is > 0)
                                {
                                    _dbContext.Set<SyncDeleteQueue>().Add(new SyncDeleteQueue
                                    {
                                        EntityType = "ParDar",
                                        LegacyId = invoice.LegacyPardarId.Value
                                    });
                                }
                                _dbContext.SalesInvoices.Remove(invoice);
                            }
                            else
                            {
                                // Otherwise the invoice totals drop by the removed line's total
                                // and are recomputed with the same formula used when adding. The
                                // invoice is then flagged for resync.
                                invoice.TotalAmount -= completedInvoiceItem.LineTotal;
                                invoice.FinalAmount = invoice.TotalAmount - invoice.Discount + invoice.WorkerFee;
                                invoice.CreditAmount = invoice.FinalAmount;
                                invoice.IsSyncedToLegacy = false;
                                invoice.SyncedAt = TrueAppTime.TehranTime;
                            }
                        }
                    }

                    // Runs after either branch so the manifest's status reflects the item's new
                    // state before saving.
                    item.CargoReception?.Manifest?.ReEvaluateStatus();

                    try
                    {
                        // Changes are saved before the commit. The notification is sent only after
                        // the commit, so clients refresh against persisted data.
                        await _dbContext.SaveChangesAsync(cancellationToken);
                        await transaction.CommitAsync(cancellationToken);
                        _logger.LogInformation("وضعیت کالا {CargoItemId} با موفقیت به {Status} تغییر کرد.", id, item.IsClosed ? "بسته" : "باز");
                        await _appNotificationService.SendToAllAsync("InventoryUpdated", "CargoStatusToggled");
                    }
                    catch (Exception ex)
                    {
                        // On failure the transaction is rolled back and the exception is rethrown
                        // to the caller after logging.
                        await transaction.RollbackAsync(cancellationToken);
                        _logger.LogError(ex, "خطا در زمان تغییر وضعیت برای کالای {CargoItemId}", id);
                        throw;
                    }
                }
            }
            finally
            {
                // Runs on every path, including not-found and thrown exceptions, so the next
                // waiter on this item can proceed.
                @lock.Release();
            }
        }

        /// <summary>
        /// Rebuilds an item's remainders in one SQL batch from everything recorded against it. The
        /// recorded RemainQuantity and RemainWeight are ignored as inputs.
        /// </summary>
        public async Task CalibrateCargoInventoryAsync(int cargoItemId, CancellationToken ct = default)
        {
            // Consumption is the sum of three sources: sales invoice lines, dispatch requested
            // amounts and transfer sent amounts. Soft-deleted rows and parents in the excluded
            // statuses are left out. UNION ALL keeps equal rows from different sources. With no
            // consumption, the LEFT JOIN and ISNULL leave the remainders equal to the received
            // amounts. IsClosed keeps manual closes. Otherwise it closes when the item's primary
            // measure, chosen by control method, reaches zero or less, falling back to the other
            // measure when the primary received amount is not positive. For example, Quantity 10
            // with 10 consumed gives remain 0 and closed. The update only fires when a remainder
            // differs after rounding to 3 decimals, so IsClosed is recomputed only then.
            // @@ROWCOUNT then limits the manifest resync flag to actual corrections.
            var calibrateSql = """
            WITH Consumption AS (
                SELECT CargoItemId, SUM(ConsumedQty) AS TotalConsumedQty, SUM(ConsumedWgt) AS TotalConsumedWgt
                FROM (
                    SELECT sii.CargoItemId, sii.Quantity AS ConsumedQty, sii.Weight AS ConsumedWgt
                    FROM Trading.SalesInvoiceItems sii
                    INNER JOIN Trading.SalesInvoices si ON sii.SalesInvoiceId = si.Id
                    WHERE si.Status != 6 AND sii.IsDeleted = 0 AND si.IsDeleted = 0 AND sii.CargoItemId = @CargoId
                    
                    UNION ALL
                    
                    SELECT cdi.CargoItemId, cdi.RequestedQuantity AS ConsumedQty, cdi.RequestedWeight AS ConsumedWgt
                    FROM Trading.CargoDispatchItems cdi
                    INNER JOIN Trading.CargoDispatches cd ON cdi.CargoDispatchId = cd.Id
                    WHERE cd.Status != 3 AND cdi.IsDeleted = 0 AND cd.IsDeleted = 0 AND cdi.CargoItemId = @CargoId
                    
                    UNION ALL
                    
                    SELECT lti.CargoItemId, lti.SentQuantity AS ConsumedQty, lti.SentWeight AS ConsumedWgt
                    FROM Trading.LocationTransferItems lti
                    INNER JOIN Trading.LocationTransfers lt ON lti.TransferId = lt.Id
                    WHERE lt.Status != 5 AND lti.IsDeleted = 0 AND lt.IsDeleted = 0 AND lti.CargoItemId = @CargoId
                ) AllConsumptions
                GROUP BY CargoItemId
            )
            UPDATE ci
            SET 
                ci.RemainQuantity = ci.Quantity - ISNULL(c.TotalConsumedQty, 0),
                ci.RemainWeight = ci.Weight - ISNULL(c.TotalConsumedWgt, 0),
                ci.IsClosed = CASE 
                                WHEN ci.IsManuallyClosed = 1 THEN 1
                                WHEN ci.ControlMethod = 2 THEN
                                    CASE 
                                        WHEN ci.Weight > 0 AND (ci.Weight - ISNULL(c.TotalConsumedWgt, 0)) <= 0 THEN 1
                                        WHEN ci.Weight <= 0 AND ci.Quantity > 0 AND (ci.Quantity - ISNULL(c.TotalConsumedQty, 0)) <= 0 THEN 1
                                        ELSE 0
                                    END
                                ELSE
                                    CASE 
                                        WHEN ci.Quantity > 0 AND (ci.Quantity - ISNULL(c.TotalConsumedQty, 0)) <= 0 THEN 1
                                        WHEN ci.Quantity <= 0 AND ci.Weight > 0 AND (ci.Weight - ISNULL(c.TotalConsumedWgt, 0)) <= 0 THEN 1
                                        ELSE 0
                                    END
                              END
            FROM Trading.CargoItems ci
            LEFT JOIN Consumption c ON ci.Id = c.CargoItemId
            WHERE ci.Id = @CargoId
              AND (ROUND(ci.RemainQuantity, 3) <> ROUND((ci.Quantity - ISNULL(c.TotalConsumedQty, 0)), 3) 
                   OR ROUND(ci.RemainWeight, 3) <> ROUND((ci.Weight - ISNULL(c.TotalConsumedWgt, 0)), 3));

            -- در صورتی که مغایرت وجود داشت و تغییر اعمال شد، سردفتر برای همگام‌سازی مجدد صف شود (بدون تغییر وضعیت صافی)
            IF @@ROWCOUNT > 0
            BEGIN
                UPDATE cm
                SET cm.IsSyncedToLegacy = 0
                FROM Trading.CargoManifests cm
                INNER JOIN Trading.CargoReceptions cr ON cm.Id = cr.ManifestId
                INNER JOIN Trading.CargoItems ci ON cr.Id = ci.CargoReceptionId
                WHERE ci.Id = @CargoId AND cm.IsSyncedToLegacy = 1;
            END
        """;

            // The item id is passed as a SQL parameter instead of being concatenated into the
            // batch text.
            await _dbContext.Database.ExecuteSqlRawAsync(
                calibrateSql,
                new[] { new SqlParameter("@CargoId", cargoItemId) },
                ct);
        }
    }
}
