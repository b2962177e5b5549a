/*
 * Keeps the local trading database and a legacy database in step, and publishes person updates to
 * other modules. SyncBaseDataAsync runs one cycle in a fixed order: it pushes local products,
 * persons and shipper sources not yet marked as synced, then runs the product and person pulls,
 * optionally runs the cheque sync, and finally publishes one event per person. Pushing each record
 * goes through SyncEntitiesByIdAsync, which handles every id in its own dependency-injection scope
 * and records failures in SyncErrorLogs. ProcessDeleteQueueAsync replays queued deletions as raw
 * SQL against the newest legacy SQL Server database.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    /// <summary>
    /// Shared context, used only to read pending ids, persons and the delete queue; per-record
    /// writes go through scoped contexts instead.
    /// </summary>
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyConnectionFactory _legacySqlFactory;
    private readonly ILegacyPersonSynchronizer _legacyPersonSynchronizer;
    private readonly IProductService _productService;
    private readonly ICargoReceptionService _receptionService;
    private readonly ICargoDispatchService _dispatchService;
    private readonly ISalesInvoiceService _invoiceService;
    private readonly IFinancialTransactionService _financeService;
    private readonly string _fexMysqlConnectionString;
    private readonly ILogger<TradingSyncService> _logger;
    /// <summary>
    /// Creates a fresh scope, and with it a fresh TradingDbContext, for each synced record and for
    /// each error-log write.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Quanobex.Shared.Kernel.Interfaces.ISettingService _settingService;
    private readonly Quanobex.Shared.Kernel.Events.IEventPublisher _eventPublisher;

    public TradingSyncService(
        TradingDbContext dbContext,
        ILegacyConnectionFactory legacySqlFactory,
        ILegacyPersonSynchronizer legacyPersonSynchronizer,
        IProductService productService,
        ICargoReceptionService receptionService,
        ICargoDispatchService dispatchService,
        ISalesInvoiceService invoiceService,
        IFinancialTransactionService financeService,
        IConfiguration configuration,
        ILogger<TradingSyncService> logger,
        IServiceScopeFactory scopeFactory,
        Quanobex.Shared.Kernel.Interfaces.ISettingService settingService,
        Quanobex.Shared.Kernel.Events.IEventPublisher eventPublisher)
    {
        _dbContext = dbContext;
        _legacySqlFactory = legacySqlFactory;
        _legacyPersonSynchronizer = legacyPersonSynchronizer;
        _productService = productService;
        _receptionService = receptionService;
        _dispatchService = dispatchService;
        _invoiceService = invoiceService;
        _financeService = financeService;
        _logger = logger;
        _scopeFactory = scopeFactory;
        _settingService = settingService;
        // GetConnectionString returns null when the key is absent, and the value is stored here
        // without a check.
        _fexMysqlConnectionString = configuration.GetConnectionString("LegacyMysqlConnection");
        _eventPublisher = eventPublisher;
    }

    /// <summary>
    /// چرخه همگام‌سازی زنده اطلاعات پایه (محصولات و اشخاص) به فرانت و واتس‌اپ
    /// </summary>
    public async Task SyncBaseDataAsync(bool includeCheques = false, CancellationToken cancellationToken = default)
    {
        // A single stopwatch times the whole cycle, and its reading is logged on both the success
        // and failure paths.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation("=== [START] چرخه همگام‌سازی اطلاعات پایه (اشخاص و کالاها) ===");
        try
        {
            // Local records not yet synced are pushed before the product and person pulls run; an
            // exception in any step skips every later step.
            await SyncPendingBaseDataAsync(cancellationToken);
            await _productService.SyncWithLegacyAsync(cancellationToken);
            await SyncPersonsAndRolesAsync(cancellationToken);
            // The cheque sync runs only when the caller asks for it, and the parameter defaults to
            // false.
            if (includeCheques)
            {
                await SyncAllLegacyChequesAsync(cancellationToken);
            }

            // ۴. انتشار رویداد بروزرسانی برای تمامی اشخاص (جهت همگام‌سازی در چت)
            await PublishAllPersonsToEventBusAsync(cancellationToken);

            sw.Stop();
            _logger.LogInformation("=== [END] پایان چرخه همگام‌سازی اطلاعات پایه در {ElapsedMilliseconds} میلی‌ثانیه ===", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "=== [ERROR] خطای بحرانی در چرخه همگام‌سازی جامع اطلاعات پایه پس از {ElapsedMilliseconds} میلی‌ثانیه ===", sw.ElapsedMilliseconds);
            // The exception is rethrown after logging, so the caller still sees the failure with
            // its original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Loads every person, untracked, together with the three roles and the shipper sources, then
    /// publishes a PersonUpdatedIntegrationEvent for each one.
    /// </summary>
    private async Task PublishAllPersonsToEventBusAsync(CancellationToken ct)
    {
        _logger.LogInformation("در حال انتشار رویداد بروزرسانی برای تمامی اشخاص جهت همگام‌سازی با ماژول چت...");
        var persons = await _dbContext.Persons
            .Include(p => p.CustomerRole)
            .Include(p => p.DriverRole)
            .Include(p => p.ShipperRole)
                .ThenInclude(s => s!.Sources)
            .AsNoTracking()
            .ToListAsync(ct);

        // Events are published one at a time and awaited; a failed publish stops the loop for the
        // remaining persons and propagates out of SyncBaseDataAsync.
        foreach (var p in persons)
        {
            // Role names are added in a fixed order, so a person with a customer role and a driver
            // role gets Roles "Customer,Driver".
            var roles = new List<string>();
            if (p.CustomerRole != null) roles.Add("Customer");
            if (p.ShipperRole != null) roles.Add("Shipper");
            if (p.DriverRole != null) roles.Add("Driver");

            var sources = new List<Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent.SourceDto>();
            // Only shippers carry sources. Soft-deleted sources are skipped, and a source with no
            // legacy person id is sent with LegacyId 0.
            if (p.ShipperRole != null && p.ShipperRole.Sources != null)
            {
                sources = p.ShipperRole.Sources.Where(s => !s.IsDeleted).Select(s => new Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent.SourceDto
                {
                    SourceId = s.Id,
                    LegacyId = s.LegacyPersonId ?? 0,
                    Title = s.Title
                }).ToList();
            }

            var evt = new Quanobex.Shared.Kernel.Events.PersonUpdatedIntegrationEvent
            {
                PersonId = p.Id,
                LegacyId = p.LegacyId,
                FullName = p.FullName,
                Mobile = p.Mobile,
                NationalCode = p.NationalCode,
                Roles = string.Join(",", roles),
                Sources = sources
            };

            await _eventPublisher.PublishAsync(evt);
        }
        _logger.LogInformation("انتشار رویداد تمامی اشخاص با موفقیت انجام شد.");
    }

    /// <summary>
    /// انجام همگام‌سازی برای رکوردهای مشخص بر اساس شناسه
    /// </summary>
    private async Task SyncEntitiesByIdAsync<T>(
        List<int> entityIds,
        Func<T, IServiceProvider, CancellationToken, Task> syncAction,
        string entityTypeName,
        CancellationToken ct)
        where T : class, Quanobex.Shared.Kernel.Interfaces.ISyncableEntity
    {
        // An empty list returns at once, with no start or end log.
        if (!entityIds.Any()) return;

        _logger.LogInformation("--- شروع همگام‌سازی {Count} رکورد از نوع [{EntityType}] ---", entityIds.Count, entityTypeName);
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        int successCount = 0;
        int errorCount = 0;

        // Ids are processed one after another. Each id gets its own scope and context, so entity
        // changes left tracked by a failed record are not carried into the next record.
        foreach (var id in entityIds)
        {
            var itemSw = System.Diagnostics.Stopwatch.StartNew();
            _logger.LogDebug("[{EntityType} - ID: {Id}] شروع همگام‌سازی...", entityTypeName, id);

            // The scope is disposed at the end of each iteration, including the early continue
            // paths.
            using var scope = _scopeFactory.CreateScope();
            var sp = scope.ServiceProvider;
            var localDb = sp.GetRequiredService<TradingDbContext>();

            try
            {
                // The lookup uses the primary key. A missing record is logged and counted as
                // neither a success nor an error.
                var entity = await localDb.Set<T>().FindAsync(new object[] { id }, ct);
                if (entity == null)
                {
                    _logger.LogWarning("[{EntityType} - ID: {Id}] رکورد در دیتابیس یافت نشد (احتمالاً حذف شده است).", entityTypeName, id);
                    continue;
                }

                // The flags are set before the action runs, but they reach the database only if
                // SaveChangesAsync succeeds. If the action throws, the row stays unsynced and is
                // picked up again by the next cycle's IsSyncedToLegacy filter.
                entity.IsSyncedToLegacy = true;
                entity.SyncedAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime;

                // The action receives the tracked entity and the scoped provider. Services it
                // resolves share this scope, and changes it makes to the entity, such as a new
                // LegacyId, are saved together with the flags.
                await syncAction(entity, sp, ct);

                // On success, earlier error entries for this entity id and type name are cleared,
                // so SyncErrorLogs lists only records that are still failing.
                var errorLogs = await localDb.SyncErrorLogs
                    .Where(x => x.EntityId == id && x.EntityType == entityTypeName)
                    .ToListAsync(ct);
                if (errorLogs.Any())
                {
                    localDb.SyncErrorLogs.RemoveRange(errorLogs);
                }

                // One save commits the sync flags, the action's changes and the removal of the
                // error entries together.
                await localDb.SaveChangesAsync(ct);

                itemSw.Stop();
                _logger.LogInformation("[{EntityType} - ID: {Id}] با موفقیت در {ElapsedMs}ms سینک شد.", entityTypeName, id, itemSw.ElapsedMilliseconds);
                successCount++;
            }
            catch (Exception ex)
            {
                itemSw.Stop();
                errorCount++;
                // A concurrency conflict counts as an error but is only logged as a warning. No
                // SyncErrorLogs entry is written, and the record is retried next cycle.
                if (ex is DbUpdateConcurrencyException)
                {
                    _logger.LogWarning(ex, "[{EntityType} - ID: {Id}] تداخل همزمانی در {ElapsedMs}ms. رکورد قفل است و در چرخه بعدی بررسی می‌شود.", entityTypeName, id, itemSw.ElapsedMilliseconds);
                    continue;
                }

                _logger.LogError(ex, "[{EntityType} - ID: {Id}] شکست همگام‌سازی پس از {ElapsedMs}ms. پیام خطا: {Error}", entityTypeName, id, itemSw.ElapsedMilliseconds, ex.Message);

                // A separate scope is used because localDb still tracks the modified entity, and
                // saving through it would resend those changes along with the error log.
                using var errorScope = _scopeFactory.CreateScope();
                var errorDb = errorScope.ServiceProvider.GetRequiredService<TradingDbContext>();

                // Existing entries are replaced, so this method keeps one current entry per entity
                // id and type name.
                var existing = await errorDb.SyncErrorLogs
                    .Where(x => x.EntityId == id && x.EntityType == entityTypeName)
                    .ToListAsync(ct);
                if (existing.Any())
                {
                    errorDb.SyncErrorLogs.RemoveRange(existing);
                }

                errorDb.SyncErrorLogs.Add(new Quanobex.Shared.Kernel.Domain.SyncErrorLog
                {
                    EntityId = id,
                    EntityType = entityTypeName,
                    ErrorMessage = ex.Message,
                    StackTrace = ex.StackTrace ?? ""
                });
                // An exception thrown here is not caught, so it leaves the loop and skips the
                // remaining ids.
                await errorDb.SaveChangesAsync(ct);
            }
        }

        totalSw.Stop();
        _logger.LogInformation("--- پایان همگام‌سازی [{EntityType}]. کل: {Total}, موفق: {Success}, ناموفق: {Error}, زمان کل: {ElapsedMs}ms ---",
            entityTypeName, entityIds.Count, successCount, errorCount, totalSw.ElapsedMilliseconds);
    }

    /// <summary>
    /// ارسال رکوردهای پایه (محصولات و اشخاص) پس از اولین دیتابیس به دلفی
    /// </summary>
    private async Task SyncPendingBaseDataAsync(CancellationToken ct)
    {
        _logger.LogInformation("شروع ارسال رکوردهای پایه معلق (محصولات و اشخاص) به دلفی...");

        // Only ids are read through the shared context; each entity is then reloaded inside its
        // own scope by SyncEntitiesByIdAsync.
        var unsyncedProductIds = await _dbContext.Products
            .Where(p => !p.IsSyncedToLegacy)
            .Select(p => p.Id)
            .ToListAsync(ct);

        await SyncEntitiesByIdAsync<Product>(unsyncedProductIds, async (p, sp, token) =>
        {
            var productService = sp.GetRequiredService<IProductService>();
            // The current LegacyId is passed only when it is positive, and the returned id is
            // stored. For example, a product with LegacyId 0 is sent with null, and the id it gets
            // back is saved on the product.
            p.LegacyId = await productService.SyncSingleProductToLegacyAsync(p.Name, p.LegacyId > 0 ? p.LegacyId : null, token);
        }, "Product", ct);

        var unsyncedPersonIds = await _dbContext.Persons
            .Where(p => !p.IsSyncedToLegacy)
            .Select(p => p.Id)
            .ToListAsync(ct);

        await SyncEntitiesByIdAsync<Person>(unsyncedPersonIds, async (p, sp, token) =>
        {
            var localDb = sp.GetRequiredService<TradingDbContext>();
            // FindAsync does not load navigations, so the three roles are loaded explicitly before
            // the legacy role title is chosen.
            await localDb.Entry(p).Reference(x => x.CustomerRole).LoadAsync(token);
            await localDb.Entry(p).Reference(x => x.ShipperRole).LoadAsync(token);
            await localDb.Entry(p).Reference(x => x.DriverRole).LoadAsync(token);
            
            var legacyPersonSync = sp.GetRequiredService<ILegacyPersonSynchronizer>();
            // The customer role wins over the shipper role. A driver-only person, or a person with
            // no role, gets the third, fallback title.
            var roleTitle = p.CustomerRole != null ? "مشتري" : (p.ShipperRole != null ? "صاحب بار" : "غيره");
            p.LegacyId = await legacyPersonSync.SyncPersonAsync(p.FullName, p.Mobile, roleTitle, p.LegacyId > 0 ? p.LegacyId : null, token);
        }, "Person", ct);

        var unsyncedSourceIds = await _dbContext.ShipperSources
            .Where(s => !s.IsSyncedToLegacy)
            .Select(s => s.Id)
            .ToListAsync(ct);

        // Shipper sources are not sent anywhere. They are only marked as synced, which also clears
        // their error entries.
        await SyncEntitiesByIdAsync<ShipperSource>(unsyncedSourceIds, (entity, _, _) =>
        {
            entity.IsSyncedToLegacy = true;
            return Task.CompletedTask;
        }, "ShipperSource", ct);
    }

    /// <summary>
    /// پردازش صف حذفیات (فقط و فقط برای ایجاد حذف در دلفی)
    /// </summary>
    private async Task ProcessDeleteQueueAsync(CancellationToken ct)
    {
        // The whole queue is loaded at once. Each entry runs its type-specific statements by
        // LegacyId; an entry of any other type runs no SQL but is still removed from the queue.
        var deletes = await _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>()
            .ToListAsync(ct);

        if (!deletes.Any()) return;

        _logger.LogInformation("شروع پردازش {Count} رکورد در صف حذفیات...", deletes.Count);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Deletes always go to the database the factory reports as the latest one, over one
        // connection that is shared by all entries.
        var conStr = _legacySqlFactory.GetLatestDatabaseConnection();
        using var sqlDb = new SqlConnection(conStr);
        await sqlDb.OpenAsync(ct);

        int deletedCount = 0;
        foreach (var del in deletes)
        {
            try
            {
                // مدیریت منطق اختصاصی حذف در دلفی
                if (del.EntityType == "ParDar")
                {
                    // For a ParDar entry, received-cheque rows that point at this id through KhCh
                    // are reset first. Then the row itself is deleted, along with the transfer
                    // rows linked to it through KhCh.
                    await sqlDb.ExecuteAsync("UPDATE [ParDar] SET [KhCh] = 0, [DateVosol] = NULL WHERE [KhCh] = @Id AND [TypePar] = N'دريافت چك'", new { Id = del.LegacyId });
                    await sqlDb.ExecuteAsync("DELETE FROM [ParDar] WHERE [Auto] = @Id OR ([KhCh] = @Id AND [TypePar] IN (N'برداشت انتقال حساب ها', N'پرداخت انتقال حساب ها'))", new { Id = del.LegacyId });
                }
                else if (del.EntityType == "Barnameh")
                {
                    // Payment rows tied to the waybill through IdPage are removed before the
                    // Barnameh rows that have the same IdKamiun.
                    await sqlDb.ExecuteAsync("DELETE FROM [ParDar] WHERE [IdPage] = @Id", new { Id = del.LegacyId });
                    await sqlDb.ExecuteAsync("DELETE FROM [Barnameh] WHERE [IdKamiun] = @Id", new { Id = del.LegacyId });
                }
                else if (del.EntityType == "Bar")
                {
                    await sqlDb.ExecuteAsync("DELETE FROM [Bar] WHERE [IdKamiun] = @Id", new { Id = del.LegacyId });
                    await sqlDb.ExecuteAsync("DELETE FROM [Kharid] WHERE [IdKamiun] = @Id", new { Id = del.LegacyId });
                    // Scale rows are matched by the negated id, so LegacyId 57 deletes the Mizan
                    // rows with NoBazar -57.
                    await sqlDb.ExecuteAsync("DELETE FROM [Mizan] WHERE [NoBazar] = -@Id", new { Id = del.LegacyId });
                }
                else if (del.EntityType == "Mizan")
                {
                    // ParDar rows referenced by TagPar are deleted first, because the subquery
                    // needs the Mizan row to still exist.
                    await sqlDb.ExecuteAsync("DELETE FROM [ParDar] WHERE [Auto] IN (SELECT TagPar FROM [Mizan] WHERE [Auto] = @Id AND ISNULL(TagPar, 0) > 0)", new { Id = del.LegacyId });
                    await sqlDb.ExecuteAsync("DELETE FROM [Mizan] WHERE [Auto] = @Id", new { Id = del.LegacyId });
                }
                else if (del.EntityType == "InternalTransfer")
                {
                    await sqlDb.ExecuteAsync("DELETE FROM [ParDar] WHERE [Auto] = @Id", new { Id = del.LegacyId });
                }

                // حذف از دیتابیس لوکال
                _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Remove(del);
                _logger.LogDebug("رکورد حذفی [{EntityType} - LegacyID: {LegacyId}] با موفقیت در دلفی پاک شد.", del.EntityType, del.LegacyId);
                deletedCount++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در پردازش صف حذفیات. نوع: {EntityType}, شناسه لگسی: {LegacyId}. پیام: {Error}", del.EntityType, del.LegacyId, ex.Message);
            }
        }

        // Queue rows are removed only by this single save. If it fails, the legacy deletes have
        // already run, the entries remain queued and they will run again.
        await _dbContext.SaveChangesAsync(ct);
        sw.Stop();
        _logger.LogInformation("پردازش صف حذفیات در {ElapsedMs}ms پایان یافت. تعداد حذفیات موفق: {DeletedCount}", sw.ElapsedMilliseconds, deletedCount);
    }
}
