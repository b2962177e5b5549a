/*
 * Runs one pass that pushes trading documents not yet sent to the legacy system. It first runs
 * three prerequisite steps in a fixed order: pending base data, then a status pull, then the
 * delete queue. It then handles each document family in turn: cargo manifests, dispatches, sales
 * invoices, freight payment requests and financial transactions, warehouse inbounds and warehouse
 * issues. Each family is switched on or off by its own setting, collects only the IDs of ready
 * records, and hands them to SyncEntitiesByIdAsync. The callback for each record loads its related
 * data and calls the matching service or gateway.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    /// <summary>
    /// Every await below runs in sequence and there is no try/catch here, so an exception from any
    /// step stops the rest of the pass.
    /// </summary>
    public async Task SyncPendingDocumentsAsync(
        CancellationToken cancellationToken = default)
    {
        // Measures the whole pass, prerequisites included, for the closing log line.
        var sw = Stopwatch.StartNew();
        _logger.LogInformation("=== [START] همگام‌سازی اسناد معلق و جدید ===");
        
        // ۰. ارسال اطلاعات پایه‌ی معلق (پیش‌نیاز قبض‌ها)
        _logger.LogInformation("پیش‌نیاز ۱: اجرای ارسال اطلاعات پایه‌ی معلق پیش از صدور اسناد...");
        // Base data goes first so that later documents can refer to people and items that already
        // have legacy identities.
        await this.SyncPendingBaseDataAsync(cancellationToken);

        // ۱. همگام‌سازی وضعیت‌ها از لگسی (Delphi) قبل از شروع
        _logger.LogInformation("پیش‌نیاز ۲: بررسی وضعیت صافی‌ها از سیستم دلفی...");
        // Pulling statuses and processing deletes before the push lets the ID queries below see
        // changes already made on the legacy side.
        await this.SyncBarnamehSaleStatusAsync(cancellationToken);

        // ۱.۱ پردازش صف حذف (Delete Queue) از لگسی (دلفی) قبل از شروع همگام‌سازی صدور
        _logger.LogInformation("پیش‌نیاز ۳: پردازش صف حذفیات (Delete Queue)...");
        await this.ProcessDeleteQueueAsync(cancellationToken);
        
        _logger.LogInformation("مرحله اصلی: شروع همگام‌سازی اسناد (پذیرش، ارسال، فروش)...");

        // ۱. همگام‌سازی پذیرش بار (پیش‌نویس‌ها و مجوزهای تایید شده)
        bool enablePushToLegacy = await _settingService.GetValueAsync<bool>("CargoReception.EnableLegacySync", true, cancellationToken);
        if (enablePushToLegacy)
        {
            // A manifest qualifies only when it is unsynced and not Draft, and every reception
            // either has no source or has a source with a positive LegacyPersonId. A manifest with
            // no receptions passes All. Example: receptions whose sources have LegacyPersonId 12
            // and 0 keep the manifest out until the second source gets a legacy id. Only IDs are
            // fetched, which keeps this query small.
            var rawPendingIds = await _dbContext.CargoManifests
                .Where(m => !m.IsSyncedToLegacy && m.Status != Quanobex.Trading.Core.Enums.CargoReceptionStatus.Draft)
                .Where(m => m.Receptions.All(r => r.Source == null || r.Source.LegacyPersonId > 0))
                .Select(m => m.Id)
                .ToListAsync(cancellationToken);

            await this.SyncEntitiesByIdAsync<CargoManifest>(
                rawPendingIds,
                async (man, sp, c) => {
                    // The callback gets the entity, a service provider and a token, and does all
                    // its loading through the context taken from that provider.
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(man).Reference(x => x.Vehicle).LoadAsync(c);
                    await localDb.Entry(man).Reference(x => x.Driver!).Query().Include(d => d.Person).LoadAsync(c);
                    // Receptions are loaded twice with different include paths, once for source
                    // and shipper and once for items and products. Each query stays narrower, and
                    // both results attach to the same tracked receptions.
                    await localDb.Entry(man).Collection(x => x.Receptions).Query()
                        .Include(r => r.Source)
                            .ThenInclude(s => s!.Shipper)
                        .LoadAsync(c);
                    await localDb.Entry(man).Collection(x => x.Receptions).Query()
                        .Include(r => r.Items!)
                            .ThenInclude(i => i.Product)
                        .LoadAsync(c);
                    // Payments are loaded here because transactions linked to a manifest are
                    // excluded from the standalone transaction step further down.
                    await localDb.Entry(man).Collection(x => x.Payments).Query()
                        .Include(p => p.SystemBankAccount)
                        .LoadAsync(c);
                    
                    var receptionService = sp.GetRequiredService<ICargoReceptionService>();
                    await receptionService.SyncReceptionToLegacyAsync(man, c);
                },
                "CargoReception",
                cancellationToken);
        }

        _logger.LogInformation("بروزرسانی شناسه‌های لگسی برای بارهای انتقالی بین شعب (جدید)...");
        // Copies the legacy id from an original cargo item to the new item made by a location
        // transfer. Example: item 10 has LegacyBarnamehId 555 and a transfer row maps 10 to new
        // item 42, whose value is NULL, so 42 gets 555. Only NULLs are filled, so an existing
        // value is never overwritten. This runs whatever the flags say, and before the dispatch
        // step, so dispatches loaded below read the copied values.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            UPDATE dest
            SET dest.LegacyBarnamehId = src.LegacyBarnamehId
            FROM Trading.CargoItems dest
            JOIN Trading.LocationTransferItems lti ON dest.Id = lti.NewCargoItemId
            JOIN Trading.CargoItems src ON lti.CargoItemId = src.Id
            WHERE dest.LegacyBarnamehId IS NULL AND src.LegacyBarnamehId IS NOT NULL
        ", cancellationToken);

        // ۲. همگام‌سازی ارسال بار
        bool enableDispatchSync = await _settingService.GetValueAsync<bool>("CargoDispatch.EnableLegacySync", true, cancellationToken);
        if (enableDispatchSync)
        {
            // Only Finalized dispatches whose customer's person has a positive LegacyId are taken.
            // Others wait for a later pass.
            var rawPendingIds = await _dbContext.CargoDispatches
                .Where(d => !d.IsSyncedToLegacy 
                    && d.Status == Quanobex.Trading.Core.Enums.CargoDispatchStatus.Finalized
                    && d.Customer.Person.LegacyId > 0)
                .Select(d => d.Id)
                .ToListAsync(cancellationToken);

            await this.SyncEntitiesByIdAsync<CargoDispatch>(
                rawPendingIds,
                async (disp, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(disp).Reference(x => x.Vehicle).LoadAsync(c);
                    await localDb.Entry(disp).Reference(x => x.Customer).Query().Include(cu => cu.Person).LoadAsync(c);
                    // This path reaches through each cargo item to its manifest and that
                    // manifest's receptions with their items.
                    await localDb.Entry(disp).Collection(x => x.Items).Query()
                        .Include(i => i.CargoItem)
                            .ThenInclude(ci => ci.CargoReception)
                                .ThenInclude(cr => cr!.Manifest)
                                    .ThenInclude(m => m!.Receptions)
                                        .ThenInclude(r => r.Items)
                        .LoadAsync(c);
                    // This second path on the same Items collection brings in each reception's
                    // source, shipper and shipper person. The split avoids one very wide join.
                    await localDb.Entry(disp).Collection(x => x.Items).Query()
                        .Include(i => i.CargoItem)
                            .ThenInclude(ci => ci.CargoReception)
                                .ThenInclude(cr => cr!.Source)
                                    .ThenInclude(s => s!.Shipper)
                                        .ThenInclude(sh => sh!.Person)
                        .LoadAsync(c);

                    var dispatchService = sp.GetRequiredService<ICargoDispatchService>();
                    await dispatchService.SyncDispatchToLegacyAsync(disp, c);
                },
                "CargoDispatch",
                cancellationToken);
        }
            
        // ۳. همگام‌سازی فروش
        bool enableSalesSync = await _settingService.GetValueAsync<bool>("SalesInvoice.EnableLegacySync", true, cancellationToken);
        if (enableSalesSync)
        {
            // Draft and Saved invoices are skipped. An invoice with no customer is allowed, but
            // one whose customer lacks a positive legacy id waits.
            var rawPendingIds = await _dbContext.SalesInvoices
                .Where(i => !i.IsSyncedToLegacy && i.Status != Quanobex.Trading.Core.Enums.SalesInvoiceStatus.Draft && i.Status != Quanobex.Trading.Core.Enums.SalesInvoiceStatus.Saved
                    && (i.Customer == null || i.Customer.Person.LegacyId > 0))
                .Select(i => i.Id)
                .ToListAsync(cancellationToken);

            await this.SyncEntitiesByIdAsync<SalesInvoice>(
                rawPendingIds,
                async (inv, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    // For an invoice without a customer this reference load finds nothing, and
                    // Customer stays null.
                    await localDb.Entry(inv).Reference(x => x.Customer).Query().Include(cu => cu.Person).LoadAsync(c);
                    await localDb.Entry(inv).Collection(x => x.Items).Query()
                        .Include(i => i.CargoItem)
                        .Include(i => i.Product)
                        .LoadAsync(c);
                    // As with manifests, invoice payments travel with the invoice rather than
                    // through the transaction step.
                    await localDb.Entry(inv).Collection(x => x.Payments).Query()
                        .Include(p => p.SystemBankAccount)
                        .LoadAsync(c);
                    
                    var salesService = sp.GetRequiredService<ISalesInvoiceService>();
                    await salesService.SyncInvoiceToLegacyAsync(inv, null, c);
                },
                "SalesInvoice",
                cancellationToken);
        }

        // ۴. همگام‌سازی حواله و وصولی مالی
        bool enableFinanceSync = await _settingService.GetValueAsync<bool>("Finance.EnableLegacySync", true, cancellationToken);
        if (enableFinanceSync)
        {
            // Only requests that are Paid or ApprovedWithoutPayment are sent. Any other status
            // stays local until it reaches one of these.
            var rawPendingRequestIds = await _dbContext.FreightPaymentRequests
                .Where(x => !x.IsSyncedToLegacy && (x.Status == Quanobex.Trading.Core.Enums.FreightPaymentRequestStatus.Paid || x.Status == Quanobex.Trading.Core.Enums.FreightPaymentRequestStatus.ApprovedWithoutPayment))
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            await this.SyncEntitiesByIdAsync<FreightPaymentRequest>(
                rawPendingRequestIds,
                async (req, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(req).Reference(x => x.Driver).Query().Include(d => d.Person).LoadAsync(c);
                    await localDb.Entry(req).Collection(x => x.Items).Query().Include(i => i.ShipperSource).LoadAsync(c);
                    
                    // Resolve gateway and settings within isolated scope
                    var gateway = sp.GetRequiredService<ILegacyTradingGateway>();
                    var settings = sp.GetRequiredService<IGlobalSettingService>();
                    // The system codes are read as a settings object inside each callback, and a
                    // new empty DTO is passed as the second argument.
                    var codes = await settings.GetValueAsync<Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto>("Legacy.SystemCodes", new Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto(), c);
                            
                    // The cash account id from those codes goes to the gateway together with the
                    // request.
                    await gateway.UpsertFreightPaymentRequestToLegacyAsync(req, codes.CashAccount.Id, c);
                },
                "FreightPaymentRequest",
                cancellationToken);


            // Transactions tied to a sales invoice or a cargo manifest are left out because those
            // steps above load them as the documents' Payments. Failed transactions are skipped,
            // and every other status qualifies.
            var rawPendingTxIds = await _dbContext.FinancialTransactions
                .Where(x => !x.IsSyncedToLegacy 
                       && x.SalesInvoiceId == null 
                       && x.CargoManifestId == null
                       && x.Status != Quanobex.Trading.Core.Enums.PaymentStatus.Failed)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            await this.SyncEntitiesByIdAsync<FinancialTransaction>(
                rawPendingTxIds,
                async (trx, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    // Four separate reference loads bring in the person, the shipper source and
                    // both bank accounts. Each navigation stays null when its foreign key is
                    // empty.
                    await localDb.Entry(trx).Reference(x => x.Person).LoadAsync(c);
                    await localDb.Entry(trx).Reference(x => x.ShipperSource).LoadAsync(c);
                    await localDb.Entry(trx).Reference(x => x.SystemBankAccount).LoadAsync(c);
                    await localDb.Entry(trx).Reference(x => x.DestinationBankAccount).LoadAsync(c);
                    
                    var financialService = sp.GetRequiredService<IFinancialTransactionService>();
                    await financialService.SyncTransactionToLegacyAsync(trx, c);
                },
                "FinancialTransaction",
                cancellationToken);
        }

        // ۵. همگام‌سازی ورودی انبار
        bool enableInboundSync = await _settingService.GetValueAsync<bool>("WarehouseInbound.EnableLegacySync", true, cancellationToken);
        if (enableInboundSync)
        {
            // An inbound needs a source with a positive LegacyPersonId, and every line's warehouse
            // item must have a positive LegacyId. An inbound with no items passes All.
            var rawPendingIds = await _dbContext.WarehouseInbounds
                .Where(m => !m.IsSyncedToLegacy 
                    && m.Source != null
                    && m.Source.LegacyPersonId != null
                    && m.Source.LegacyPersonId > 0
                    && m.Items.All(i => i.WarehouseItem.LegacyId > 0))
                .Select(m => m.Id)
                .ToListAsync(cancellationToken);

            // Inbounds are processed before issues in the same pass.
            await this.SyncEntitiesByIdAsync<WarehouseInbound>(
                rawPendingIds,
                async (inb, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(inb).Reference(x => x.Source).LoadAsync(c);
                    await localDb.Entry(inb).Collection(x => x.Items).Query()
                        .Include(i => i.WarehouseItem)
                        .LoadAsync(c);
                    
                    var gateway = sp.GetRequiredService<ILegacyTradingGateway>();
                    await gateway.UpsertWarehouseInboundToLegacyAsync(inb, c);
                },
                "WarehouseInbound",
                cancellationToken);
        }

        // ۶. همگام‌سازی خروج از انبار (حواله تحویل بار)
        bool enableIssueSync = await _settingService.GetValueAsync<bool>("WarehouseIssue.EnableLegacySync", true, cancellationToken);
        if (enableIssueSync)
        {
            // Issues use the same readiness rule as inbounds: a source with a positive legacy
            // person id, and legacy ids on all warehouse items.
            var rawPendingIds = await _dbContext.WarehouseIssues
                .Where(m => !m.IsSyncedToLegacy 
                    && m.Source != null
                    && m.Source.LegacyPersonId != null
                    && m.Source.LegacyPersonId > 0
                    && m.Items.All(i => i.WarehouseItem.LegacyId > 0))
                .Select(m => m.Id)
                .ToListAsync(cancellationToken);

            await this.SyncEntitiesByIdAsync<WarehouseIssue>(
                rawPendingIds,
                async (iss, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(iss).Reference(x => x.Source).LoadAsync(c);
                    // Issue lines also load the inbound item they draw from, which the gateway
                    // receives along with the warehouse item.
                    await localDb.Entry(iss).Collection(x => x.Items).Query()
                        .Include(i => i.WarehouseItem)
                        .Include(i => i.WarehouseInboundItem)
                        .LoadAsync(c);

                    var gateway = sp.GetRequiredService<ILegacyTradingGateway>();
                    await gateway.UpsertWarehouseIssueToLegacyAsync(iss, c);
                },
                "WarehouseIssue",
                cancellationToken);
        }

        sw.Stop();
        // The elapsed time is logged in milliseconds for the full pass, including every step that
        // was turned off.
        _logger.LogInformation("=== [END] پایان همگام‌سازی اسناد معلق در {ElapsedMs}ms ===", sw.ElapsedMilliseconds);
    }
}
