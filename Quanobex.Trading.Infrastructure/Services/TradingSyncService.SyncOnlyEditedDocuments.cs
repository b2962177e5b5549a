/*
 * Pushes locally changed trading documents to the legacy system in one sequential pass, after
 * three preparatory steps: pending base data, sale-status refresh and the delete queue. Each
 * document kind is gated by its own boolean setting. Each enabled kind first queries the IDs of
 * unsynced records that are ready to send, then hands them to SyncEntitiesByIdAsync with a
 * delegate. The delegate loads the navigations the sender needs and calls the matching service or
 * gateway. A plain SQL update copies legacy ids onto transferred cargo items, and it runs between
 * the reception step and the dispatch step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Linq.Expressions;
using Dapper;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    /// <summary>
    /// Each step is awaited in turn, so a later step sees whatever an earlier one wrote, and the
    /// same cancellation token flows into every step.
    /// </summary>
    public async Task SyncOnlyEditedDocumentsAsync(CancellationToken cancellationToken = default)
    {
        // Times the whole pass, including the preparatory steps, for the closing log entry.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation("=== [START] همگام‌سازی اسناد ویرایش شده ===");
        
        _logger.LogInformation("پیش‌نیاز ۰: اجرای ارسال اطلاعات پایه‌ی معلق...");
        // Runs before any document step, because the filters below only pick records whose related
        // persons or warehouse items already have positive legacy ids.
        await SyncPendingBaseDataAsync(cancellationToken);

        _logger.LogInformation("مرحله ۱: بروزرسانی وضعیت صافی‌ها از دلفی...");
        await SyncBarnamehSaleStatusAsync(cancellationToken);

        _logger.LogInformation("مرحله ۲: پردازش صف حذفیات (Delete Queue)...");
        await ProcessDeleteQueueAsync(cancellationToken);

        _logger.LogInformation("مرحله ۳: ارسال تغییرات محلی به دلفی...");

        // The default of true means a missing setting leaves this kind enabled. The other five
        // flags below follow the same rule.
        bool cargoReceptionSyncEnabled = await _settingService.GetValueAsync<bool>("CargoReception.EnableLegacySync", true, cancellationToken);
        if (cargoReceptionSyncEnabled)
        {
        // Drafts are excluded. All is true for a manifest with no receptions, so such a manifest
        // qualifies, as does one whose receptions have no Source. For example, one reception with
        // a Source whose LegacyPersonId is 0 holds back the whole manifest.
        var cargoReceptionIds = await _dbContext.CargoManifests
            .Where(m => !m.IsSyncedToLegacy && m.Status != CargoReceptionStatus.Draft && m.Receptions.All(r => r.Source == null || r.Source.LegacyPersonId > 0))
            .Select(m => m.Id)
            .ToListAsync(cancellationToken);

        await SyncEntitiesByIdAsync<CargoManifest>(
            cargoReceptionIds,
            async (man, sp, c) => {
                // Navigations are loaded through the context resolved from the supplied provider,
                // not through the outer _dbContext.
                var localDb = sp.GetRequiredService<TradingDbContext>();
                await localDb.Entry(man).Reference(x => x.Vehicle).LoadAsync(c);
                await localDb.Entry(man).Reference(x => x.Driver).Query().Include(d => d.Person).LoadAsync(c);
                // Receptions are loaded in two queries, each with its own include chain. Both
                // results attach to the same tracked reception entities, so each reception ends up
                // with its Source, Shipper, Items and Products.
                await localDb.Entry(man).Collection(x => x.Receptions)
                    .Query().Include(r => r.Source).ThenInclude(s => s!.Shipper).LoadAsync(c);
                await localDb.Entry(man).Collection(x => x.Receptions)
                    .Query().Include(r => r.Items).ThenInclude(i => i.Product).LoadAsync(c);

                // Load payments so they are sent to Legacy
                await localDb.Entry(man).Collection(x => x.Payments)
                    .Query().Include(p => p.SystemBankAccount).LoadAsync(c);
                
                // The service receives the manifest only after every navigation above is loaded,
                // so adding data the sync needs means adding a load here.
                var cargoReceptionService = sp.GetRequiredService<ICargoReceptionService>();
                await cargoReceptionService.SyncReceptionToLegacyAsync(man, c);
            },
            "CargoReception",
            cancellationToken);
        }

        // Sync destination IDs for inter-distribution center transfers before dispatch sync
        _logger.LogInformation("بروزرسانی شناسه‌های لگسی برای بارهای انتقالی بین شعب (ویرایش‌شده)...");
        // Copies the legacy id from the original cargo item to the item created for it by a
        // transfer. Only empty targets with a non-empty source are touched, so existing ids are
        // never overwritten. For example, a source id of 5001 with a null target becomes 5001 on
        // the target. This runs whatever the flags say, and before the dispatch step, so
        // dispatches of transferred items already see the copied ids.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            UPDATE dest
            SET dest.LegacyBarnamehId = src.LegacyBarnamehId
            FROM Trading.CargoItems dest
            JOIN Trading.LocationTransferItems lti ON dest.Id = lti.NewCargoItemId
            JOIN Trading.CargoItems src ON lti.CargoItemId = src.Id
            WHERE dest.LegacyBarnamehId IS NULL AND src.LegacyBarnamehId IS NOT NULL
        ", cancellationToken);

        bool cargoDispatchSyncEnabled = await _settingService.GetValueAsync<bool>("CargoDispatch.EnableLegacySync", true, cancellationToken);
        if (cargoDispatchSyncEnabled)
        {
        // Only finalized dispatches with a SyncedAt value and a customer person holding a positive
        // legacy id qualify. A dispatch without a customer fails the comparison and is skipped.
        var cargoDispatchIds = await _dbContext.CargoDispatches
            .Where(d => !d.IsSyncedToLegacy && d.Status == CargoDispatchStatus.Finalized && d.SyncedAt != null && d.Customer.Person.LegacyId > 0)
            .Select(d => d.Id)
            .ToListAsync(cancellationToken);

        await SyncEntitiesByIdAsync<CargoDispatch>(
            cargoDispatchIds,
            async (disp, sp, c) => {
                var localDb = sp.GetRequiredService<TradingDbContext>();
                await localDb.Entry(disp).Reference(x => x.Vehicle).LoadAsync(c);
                await localDb.Entry(disp).Reference(x => x.Customer).Query().Include(cu => cu.Person).LoadAsync(c);
                // The first chain reaches the manifest, its receptions and their items. The second
                // chain reaches the reception's source, shipper and person. Splitting them keeps
                // each query to one path.
                await localDb.Entry(disp).Collection(x => x.Items)
                    .Query().Include(i => i.CargoItem).ThenInclude(ci => ci!.CargoReception).ThenInclude(cr => cr!.Manifest).ThenInclude(m => m!.Receptions).ThenInclude(r => r.Items).LoadAsync(c);

                await localDb.Entry(disp).Collection(x => x.Items)
                    .Query().Include(i => i.CargoItem).ThenInclude(ci => ci!.CargoReception).ThenInclude(cr => cr!.Source).ThenInclude(s => s!.Shipper).ThenInclude(sh => sh!.Person).LoadAsync(c);

                // The dispatch and its loaded graph are handed to the dispatch service in one
                // call.
                var cargoDispatchService = sp.GetRequiredService<ICargoDispatchService>();
                await cargoDispatchService.SyncDispatchToLegacyAsync(disp, c);
            },
            "CargoDispatch",
            cancellationToken);
        }

        bool salesInvoiceSyncEnabled = await _settingService.GetValueAsync<bool>("SalesInvoice.EnableLegacySync", true, cancellationToken);
        if (salesInvoiceSyncEnabled)
        {
        // Draft and Saved invoices are excluded. Unlike dispatches, an invoice with no customer
        // passes, while one with a customer needs a positive person legacy id.
        var invoiceIds = await _dbContext.SalesInvoices
            .Where(i => !i.IsSyncedToLegacy && i.Status != SalesInvoiceStatus.Draft && i.Status != SalesInvoiceStatus.Saved && i.SyncedAt != null && (i.Customer == null || i.Customer.Person.LegacyId > 0))
            .Select(i => i.Id)
            .ToListAsync(cancellationToken);

        await SyncEntitiesByIdAsync<SalesInvoice>(
            invoiceIds,
            async (inv, sp, c) => {
                var localDb = sp.GetRequiredService<TradingDbContext>();
                await localDb.Entry(inv).Reference(x => x.Customer).Query().Include(cu => cu.Person).LoadAsync(c);
                await localDb.Entry(inv).Collection(x => x.Items)
                    .Query().Include(i => i.CargoItem).Include(i => i.Product).LoadAsync(c);

                // Payments are loaded here and sent with the invoice, which is why the general
                // transaction step excludes transactions tied to an invoice.
                await localDb.Entry(inv).Collection(x => x.Payments)
                    .Query().Include(p => p.SystemBankAccount).LoadAsync(c);

                var salesService = sp.GetRequiredService<ISalesInvoiceService>();
                // The second argument is passed as null on this path.
                await salesService.SyncInvoiceToLegacyAsync(inv, null, c);
            },
            "SalesInvoice",
            cancellationToken);
        }

        // One flag gates both freight payment requests and general financial transactions.
        bool financeSyncEnabled = await _settingService.GetValueAsync<bool>("Finance.EnableLegacySync", true, cancellationToken);
        if (financeSyncEnabled)
        {
            // 4.5 Sync Freight Payment Requests
            var requestIds = await _dbContext.FreightPaymentRequests
                .Where(x => !x.IsSyncedToLegacy && (x.Status == FreightPaymentRequestStatus.Paid || x.Status == FreightPaymentRequestStatus.ApprovedWithoutPayment) && x.SyncedAt != null)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            // Requests qualify when they are Paid or ApprovedWithoutPayment, have a SyncedAt value
            // and are not yet synced.
            await SyncEntitiesByIdAsync<FreightPaymentRequest>(
                requestIds,
                async (req, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(req).Reference(x => x.Driver).Query().Include(d => d.Person).LoadAsync(c);
                    await localDb.Entry(req).Collection(x => x.Items).Query().Include(i => i.ShipperSource).LoadAsync(c);

                    var gateway = sp.GetRequiredService<ILegacyTradingGateway>();
                    var settingSvc = sp.GetRequiredService<IGlobalSettingService>();
                    // If the setting is absent, a fresh default DTO is used, and its CashAccount
                    // id is passed to the gateway as the cash account.
                    var codes = await settingSvc.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), c);
                    await gateway.UpsertFreightPaymentRequestToLegacyAsync(req, codes.CashAccount.Id, c);
                },
                "FreightPaymentRequest",
                cancellationToken);

            // 4.6 Sync general financial transactions
            var financialTransactionIds = await _dbContext.FinancialTransactions
                .Where(x => !x.IsSyncedToLegacy && x.SalesInvoiceId == null && x.CargoManifestId == null && x.Status != PaymentStatus.Failed && x.SyncedAt != null)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            // Transactions tied to a sales invoice or cargo manifest are left to those steps,
            // which load their payments, and failed transactions are never sent.
            await SyncEntitiesByIdAsync<FinancialTransaction>(
                financialTransactionIds,
                async (trx, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    // All four references are loaded, whether or not a given transaction uses each
                    // of them.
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

        // 5. Sync Warehouse Flow: Direct Inbounds
        bool inboundSyncEnabled = await _settingService.GetValueAsync<bool>("WarehouseInbound.EnableLegacySync", true, cancellationToken);
        if (inboundSyncEnabled)
        {
            // An inbound needs a Source with a positive LegacyPersonId, and every item's
            // WarehouseItem must have a positive LegacyId. As with All elsewhere, an inbound with
            // no items passes the item check.
            var inboundIds = await _dbContext.WarehouseInbounds
                .Where(m => !m.IsSyncedToLegacy && m.SyncedAt != null && m.Source != null && m.Source.LegacyPersonId != null && m.Source.LegacyPersonId > 0 && m.Items.All(i => i.WarehouseItem.LegacyId > 0))
                .Select(m => m.Id)
                .ToListAsync(cancellationToken);

            // Only the Source and the items with their WarehouseItem are loaded before the gateway
            // upsert.
            await SyncEntitiesByIdAsync<WarehouseInbound>(
                inboundIds,
                async (inb, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(inb).Reference(x => x.Source).LoadAsync(c);
                    await localDb.Entry(inb).Collection(x => x.Items)
                        .Query().Include(i => i.WarehouseItem).LoadAsync(c);

                    var gateway = sp.GetRequiredService<ILegacyTradingGateway>();
                    await gateway.UpsertWarehouseInboundToLegacyAsync(inb, c);
                },
                "WarehouseInbound",
                cancellationToken);
        }

        // 6. Sync Warehouse Flow: Direct Issues
        bool issueSyncEnabled = await _settingService.GetValueAsync<bool>("WarehouseIssue.EnableLegacySync", true, cancellationToken);
        if (issueSyncEnabled)
        {
            // The filter matches the inbound one: a linked source with a positive legacy person
            // id, and warehouse items that all carry legacy ids.
            var issueIds = await _dbContext.WarehouseIssues
                .Where(m => !m.IsSyncedToLegacy && m.SyncedAt != null && m.Source != null && m.Source.LegacyPersonId != null && m.Source.LegacyPersonId > 0 && m.Items.All(i => i.WarehouseItem.LegacyId > 0))
                .Select(m => m.Id)
                .ToListAsync(cancellationToken);

            await SyncEntitiesByIdAsync<WarehouseIssue>(
                issueIds,
                async (iss, sp, c) => {
                    var localDb = sp.GetRequiredService<TradingDbContext>();
                    await localDb.Entry(iss).Reference(x => x.Source).LoadAsync(c);
                    await localDb.Entry(iss).Collection(x => x.Items)
                        .Query().Include(i => i.WarehouseItem).LoadAsync(c);
                    // A second load of the same items adds WarehouseInboundItem, and it lands on
                    // the entities already tracked by the first load.
                    await localDb.Entry(iss).Collection(x => x.Items)
                        .Query().Include(i => i.WarehouseInboundItem).LoadAsync(c);

                    var gateway = sp.GetRequiredService<ILegacyTradingGateway>();
                    await gateway.UpsertWarehouseIssueToLegacyAsync(iss, c);
                },
                "WarehouseIssue",
                cancellationToken);
        }

        // Reached only if no step throws, so the elapsed time is logged for completed passes only.
        sw.Stop();
        _logger.LogInformation("=== [END] پایان همگام‌سازی اسناد ویرایش شده در {ElapsedMs}ms ===", sw.ElapsedMilliseconds);
    }
}
