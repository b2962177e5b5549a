/*
 * Creates, syncs, deletes and expires sales invoices while keeping cargo stock in step. Draft sync
 * and delete follow the same sequence: take the per-invoice semaphore from _invoiceLocks, open a
 * database transaction, row-lock the cargo items in id order, move stock and re-evaluate
 * manifests, then save, commit and release. Deletion queues the legacy row ids it leaves behind in
 * SyncDeleteQueue. Expired-draft cancellation returns stock in one batch save.
 * SyncInvoiceToLegacyAsync hands an invoice to the legacy gateway and then marks it synced.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Constructor, fields and the interface members that no other piece of this class implements.
/// </summary>
public partial class SalesInvoiceService : ISalesInvoiceService
{
    private readonly TradingDbContext _dbContext;
    private readonly ITradingSettingsService _settingsService;
    private readonly ISettingService _baseSettingService;
    private readonly IGlobalSettingService _globalSettingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAppNotificationService _appNotificationService;
    private readonly IMessengerService _messengerService;
    private readonly IDataProtectionProvider _dataProtectionProvider;
    private readonly ILogger<SalesInvoiceService> _logger;
    private readonly ICargoInventoryService _cargoInventoryService;
    private readonly ILegacyTradingGateway _legacyGateway;
    private readonly ITradingLocationResolver _tradingLocationResolver;

    public SalesInvoiceService(
        TradingDbContext dbContext,
        ITradingSettingsService settingsService,
        ISettingService baseSettingService,
        IGlobalSettingService globalSettingService,
        ICurrentUserService currentUserService,
        IAppNotificationService appNotificationService,
        IMessengerService messengerService,
        IDataProtectionProvider dataProtectionProvider,
        ILogger<SalesInvoiceService> logger,
        ICargoInventoryService cargoInventoryService,
        ILegacyTradingGateway legacyGateway,
        ITradingLocationResolver tradingLocationResolver)
    {
        _dbContext = dbContext;
        _settingsService = settingsService;
        _baseSettingService = baseSettingService;
        _globalSettingService = globalSettingService;
        _currentUserService = currentUserService;
        _appNotificationService = appNotificationService;
        _messengerService = messengerService;
        _dataProtectionProvider = dataProtectionProvider;
        _logger = logger;
        _cargoInventoryService = cargoInventoryService;
        _legacyGateway = legacyGateway;
        _tradingLocationResolver = tradingLocationResolver;
    }

    // The row lock of the inventory service's close/open, one item at a time in id order so callers lock in one order.
    private async Task LockCargoItemsAsync(IEnumerable<int> cargoItemIds, CancellationToken ct)
    {
        // Ids of 0 or below are skipped, duplicates are locked once, and ids go in ascending
        // order. For example, [7, 3, 7, 0] locks 3 and then 7. The UPDLOCK lasts until the
        // surrounding transaction ends, which is why callers open one first. Without a transaction
        // it would end with the statement.
        foreach (var id in cargoItemIds.Where(id => id > 0).Distinct().OrderBy(id => id))
            await _dbContext.Database.ExecuteSqlInterpolatedAsync($"SELECT Id FROM [Trading].[CargoItems] WITH (UPDLOCK, ROWLOCK) WHERE Id = {id}", ct);
    }

    /// <summary>
    /// IsSystemInvoice is true only when the customer's legacy id equals completedPersonId. A
    /// missing customer compares as false.
    /// </summary>
    private static SalesInvoiceListDto MapToListDto(SalesInvoice x, int completedPersonId)
    {
        return new SalesInvoiceListDto
        {
            Id = x.Id,
            InvoiceCode = x.InvoiceCode,
            CustomerName = x.Customer?.Person?.FullName ?? x.TemporaryCustomerName ?? "مشتری متفرقه",
            CustomerLegacyId = x.Customer?.Person?.LegacyId ?? 0,
            CustomerPersonId = x.Customer?.PersonId,
            CustomerMobile = x.Customer?.Person?.Mobile,
            IsSystemInvoice = x.Customer?.Person?.LegacyId == completedPersonId,
            Status = x.Status,
            FinalAmount = x.FinalAmount,
            CreditAmount = x.CreditAmount,
            CreatedAt = x.CreatedAt,
            Note = x.Note,
            IsSingleSale = x.IsSingleSale
        };
    }

    public async Task<SalesInvoiceDetailDto> CreateDraftInvoiceAsync(bool isSingleSale = false, CancellationToken cancellationToken = default)
    {
        var invoiceRules = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
        var invoice = new SalesInvoice
        {
            LocationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(cancellationToken),
            InvoiceCode = await _dbContext.SalesInvoices.IgnoreQueryFilters().Select(x => x.InvoiceCode).GenerateNextDailyCodeAsync(3, invoiceRules.CodeDigits, cancellationToken),
            Status = SalesInvoiceStatus.Draft,
            IsSingleSale = isSingleSale
        };
        _dbContext.SalesInvoices.Add(invoice);
        // Saving first assigns the Id, then the invoice is reloaded as a detail DTO.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return await GetInvoiceByIdAsync(invoice.Id, cancellationToken);
    }

    public async Task SyncDraftInventoryAsync(int id, List<DraftInventoryItemDto> items, CancellationToken cancellationToken = default)
    {
        var rules = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
        // Without real-time reservation the draft holds no stock; the items are taken at save.
        if (!rules.EnableRealTimeInventoryReservation) return;
        // A step of 0 or below means line totals are rounded to whole units instead of being
        // floored to the step.
        var roundingStep = (await _settingsService.GetSystemSettingsAsync(cancellationToken)).AmountRoundingStep;

        // The semaphore is acquired before the try, so the finally only releases a lock this call
        // holds.
        var invoiceLock = _invoiceLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await invoiceLock.WaitAsync(cancellationToken);
        try
        {
            // One transaction covers the row locks, the stock changes and the save. If an
            // exception occurs before the commit, the transaction is disposed and rolled back.
            using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            var invoice = await _dbContext.SalesInvoices
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            if (invoice == null) throw new Exception("فاکتور یافت نشد.");
            // Only drafts can be resynced. Issued or canceled invoices are refused.
            if (invoice.Status != SalesInvoiceStatus.Draft) throw new Exception("فقط پیش‌نویس فاکتور قابل همگام‌سازی موجودی است.");

            // A null list is treated as empty, which removes every line and returns all of its
            // stock.
            items ??= new List<DraftInventoryItemDto>();
            // The locks cover both the cargo items already on the draft and those requested,
            // because both can change stock.
            var cargoIds = invoice.Items.Where(i => i.CargoItemId.HasValue).Select(i => i.CargoItemId!.Value)
                .Concat(items.Select(i => i.CargoItemId)).ToList();
            await LockCargoItemsAsync(cargoIds, cancellationToken);

            // Loads each cargo item with its product, for the negative-stock rule, and with its
            // manifest's receptions and items, so ReEvaluateStatus can run.
            var cargoItems = await _dbContext.CargoItems
                .Include(c => c.Product)
                .Include(c => c.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                .Where(c => cargoIds.Contains(c.Id))
                .AsSplitQuery()
                .ToDictionaryAsync(c => c.Id, cancellationToken);

            // Every current line starts here. Each line matched by a DTO is taken out, and what
            // remains at the end is deleted.
            var remaining = invoice.Items.ToList();
            foreach (var dto in items)
            {
                if (!cargoItems.TryGetValue(dto.CargoItemId, out var cargoItem)) throw new Exception("موجودی بار مورد نظر یافت نشد.");
                // The product's own setting, when not null, overrides the global
                // AllowNegativeInventory.
                bool allowNegative = cargoItem.Product.AllowNegativeInventory ?? rules.AllowNegativeInventory;
                var quantity = dto.Quantity ?? 0;
                var weight = dto.Weight ?? 0;

                // Matching is by CargoItemId among lines not yet matched. A second DTO for the
                // same cargo item finds no line left, so it becomes a new line with its full
                // quantity taken.
                var existing = remaining.FirstOrDefault(i => i.CargoItemId == dto.CargoItemId);
                // Only the change is applied. For example, an existing quantity of 10 and a DTO
                // quantity of 14 give 4. A DTO quantity of 6 gives −4, which is passed on as is.
                var qtyDiff = quantity - (existing?.Quantity ?? 0);
                var weightDiff = weight - (existing?.Weight ?? 0);

                // The quantity check applies only to cargo items with a positive Quantity and a
                // positive diff. For example, RemainQuantity 3 with qtyDiff 4 fails. The weight
                // check applies only to weight-controlled items with a positive Weight.
                bool errorHasQty = cargoItem.Quantity > 0 && qtyDiff > 0 && cargoItem.RemainQuantity < qtyDiff;
                bool errorHasWeight = cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0 && weightDiff > 0 && cargoItem.RemainWeight < weightDiff;
                if (!allowNegative && (errorHasQty || errorHasWeight))
                    throw new Exception($"موجودی بار برای {cargoItem.ProductName} کافی نیست.");

                // Stock and the manifest status are touched only when the line actually changed.
                if (qtyDiff != 0 || weightDiff != 0)
                {
                    cargoItem.DecreaseInventory(qtyDiff, weightDiff, allowNegative);
                    cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }

                if (existing == null)
                {
                    existing = new SalesInvoiceItem { CargoItemId = dto.CargoItemId };
                    invoice.Items.Add(existing);
                }
                else
                {
                    remaining.Remove(existing);
                }

                // For gross entries, the packaging weight per unit is subtracted, with 0 as the
                // floor. For example, weight 520, quantity 10 and packaging 2 give 500.
                var netWeight = dto.IsNetWeight ? weight : Math.Max(0, weight - quantity * (cargoItem.PackagingWeight ?? 0));
                existing.ProductId = dto.ProductId;
                existing.Quantity = quantity;
                existing.Weight = weight;
                existing.IsNetWeight = dto.IsNetWeight;
                existing.NetWeight = netWeight;
                existing.GrossWeight = dto.IsNetWeight ? 0 : weight;
                existing.Price = dto.Price ?? 0;
                // The amount is floored to the rounding step. For example, 500 × 1237 = 618500,
                // and a step of 1000 gives 618000. With no step it rounds to 618500.
                existing.LineTotal = roundingStep > 0 ? Math.Floor(netWeight * existing.Price / roundingStep) * roundingStep : Math.Round(netWeight * existing.Price, 0);
                existing.Comment = dto.Comment;
                existing.TrackingLog = dto.TrackingLog;
                existing.PriceTrackingLog = dto.PriceTrackingLog;
                existing.ScaleId = dto.ScaleId;
                existing.ScaleNumber = dto.ScaleNumber;
            }

            // Lines no longer on the draft give their stock back.
            foreach (var old in remaining)
            {
                // Lines with no cargo item, or one not loaded, are removed without any stock
                // change.
                if (old.CargoItemId.HasValue && cargoItems.TryGetValue(old.CargoItemId.Value, out var cargoItem))
                {
                    cargoItem.IncreaseInventory(old.Quantity, old.Weight);
                    cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
                invoice.Items.Remove(old);
                // Removing the line from the DbSet as well deletes the row, rather than only
                // detaching it from the invoice.
                _dbContext.SalesInvoiceItems.Remove(old);
            }

            invoice.TotalAmount = invoice.Items.Sum(i => i.LineTotal);
            // For example, a total of 618000, a discount of 18000 and a worker fee of 50000 give
            // 650000.
            invoice.FinalAmount = invoice.TotalAmount - invoice.Discount + invoice.WorkerFee;

            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            invoiceLock.Release();
        }

        // Sent only after a successful commit and after the lock is released. It is not sent when
        // real-time reservation is off.
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "SalesInvoiceDraft");
    }

    public async Task DeleteInvoiceAsync(int id, CancellationToken cancellationToken = default)
    {
        var invoiceLock = _invoiceLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await invoiceLock.WaitAsync(cancellationToken);
        try
        {
            using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

            // Loads each line's cargo item and manifest chain, for stock return and the settled
            // check, plus the invoice's payments.
            var invoice = await _dbContext.SalesInvoices
                .Include(x => x.Items).ThenInclude(i => i.CargoItem).ThenInclude(c => c!.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                .Include(x => x.Payments)
                .AsSplitQuery()
                .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
            if (invoice == null) throw new Exception("فاکتور یافت نشد.");

            // One line whose cargo item or manifest is settled in legacy blocks the whole
            // deletion, before any stock moves.
            if (invoice.Items.Any(i => (i.CargoItem?.IsSettledInLegacy ?? false) || (i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy ?? false)))
                throw new Exception("فاکتوری که صافی ردیف‌های آن بسته شده است قابل حذف نیست.");

            var cargoIds = invoice.Items.Where(i => i.CargoItemId.HasValue).Select(i => i.CargoItemId!.Value).ToList();
            await LockCargoItemsAsync(cargoIds, cancellationToken);

            foreach (var item in invoice.Items.ToList())
            {
                if (item.CargoItem != null)
                {
                    item.CargoItem.IncreaseInventory(item.Quantity, item.Weight);
                    item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
                // Lines already written to legacy leave their Mizan id queued for deletion.
                if (item.LegacyMizanId != null)
                    _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "Mizan", LegacyId = item.LegacyMizanId.Value });
                _dbContext.SalesInvoiceItems.Remove(item);
            }

            // The invoice's own worker/discount rows go with it; the customer's payments stay as free receipts.
            foreach (var pay in invoice.Payments.ToList())
            {
                // Only transactions whose tracking code starts with these two prefixes count as
                // belonging to the invoice. Each one queues up to three ParDar ids.
                bool isSystem = pay.TrackingCode != null && (pay.TrackingCode.StartsWith("Invoice_Worker_") || pay.TrackingCode.StartsWith("Invoice_Discount_"));
                if (isSystem)
                {
                    foreach (var legacyId in new[] { pay.LegacyPardarId, pay.LegacyPardarId2, pay.LegacyPardarId3 })
                        if (legacyId != null)
                            _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = legacyId.Value });
                    _dbContext.FinancialTransactions.Remove(pay);
                }
                else
                {
                    // Other payments are unlinked from the invoice and flagged unsynced, so they
                    // remain as standalone receipts.
                    pay.SalesInvoiceId = null;
                    pay.IsSyncedToLegacy = false;
                }
            }

            // The invoice's own ParDar row is queued only when its id is positive.
            if (invoice.LegacyPardarId > 0)
                _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = invoice.LegacyPardarId.Value });

            invoice.Status = SalesInvoiceStatus.Canceled;
            _dbContext.SalesInvoices.Remove(invoice);

            await _dbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            invoiceLock.Release();
        }

        // Logged and broadcast only after the commit and the lock release.
        _logger.LogInformation("فاکتور فروش {InvoiceId} حذف شد.", id);
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "SalesInvoice");
    }

    public async Task<List<PosProductDto>> GetPosProductsAsync(CancellationToken cancellationToken = default)
    {
        // Returns every product visible through the context's query filters, ordered by SortOrder
        // and then Name.
        return await _dbContext.Products
            .AsNoTracking()
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .Select(p => new PosProductDto
            {
                Id = p.Id,
                LegacyId = p.LegacyId,
                Name = p.Name,
                SortOrder = p.SortOrder,
                IsDefault = p.IsPosDefault,
                ImageUrl = p.ImageUrl,
                AllowNegativeInventory = p.AllowNegativeInventory,
                ControlMethod = (int)p.ControlMethod
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Drafts older than SalesInvoice.DraftInvoiceValidityHours give their held stock back and
    /// are cancelled.
    /// </summary>
    public async Task CancelExpiredDraftsAsync(CancellationToken cancellationToken = default)
    {
        var rules = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
        // For example, a validity of 24 hours at 12:00 selects drafts created at or before 12:00
        // the day before.
        var threshold = TrueAppTime.TehranTime.AddHours(-rules.DraftInvoiceValidityHours);

        // Runs without the per-invoice semaphore, cargo row locks or an explicit transaction. All
        // expired drafts are saved in one SaveChangesAsync.
        var expiredDrafts = await _dbContext.SalesInvoices
            .AsSplitQuery()
            .Include(x => x.Items).ThenInclude(i => i.CargoItem).ThenInclude(c => c!.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
            .Where(x => x.Status == SalesInvoiceStatus.Draft && x.CreatedAt <= threshold)
            .ToListAsync(cancellationToken);

        if (!expiredDrafts.Any()) return;

        _logger.LogInformation("تعداد {Count} پیش‌نویس فاکتور فروش منقضی شده یافت شد و در حال لغو می‌باشند.", expiredDrafts.Count);

        foreach (var draft in expiredDrafts)
        {
            // Lines stay on the canceled draft. Only their stock is returned.
            foreach (var item in draft.Items)
            {
                if (item.CargoItem != null)
                {
                    item.CargoItem.IncreaseInventory(item.Quantity, item.Weight);
                    item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
            }
            draft.Status = SalesInvoiceStatus.Canceled;
        }

        // A failed save is logged and not rethrown, and then no notification is sent.
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
            await _appNotificationService.SendToAllAsync("InventoryUpdated", "SalesInvoiceDraftExpired");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان لغو خودکار پیش‌نویس‌های فاکتور فروش منقضی شده.");
        }
    }

    public async Task SyncInvoiceToLegacyAsync(SalesInvoice invoice, List<int>? deletedPardarIds = null, CancellationToken ct = default)
    {
        // Legacy sync is on when the setting is absent.
        var enableSync = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.EnableLegacySync", true, ct);
        if (!enableSync) return;

        // Missing global codes fall back to a new LegacySystemCodesDto. Their Id and Title values
        // are passed to the gateway.
        var legacyCodes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), ct);

        await _legacyGateway.UpsertSalesInvoiceToLegacyAsync(
            invoice,
            deletedPardarIds ?? new List<int>(),
            legacyCodes.CashSales.Id,
            legacyCodes.CashSales.Title,
            legacyCodes.CashAccount.Id,
            legacyCodes.StoreAccount.Id,
            legacyCodes.TransferPerson.Id,
            ct);

        // The invoice is marked synced only after the gateway returns. If the gateway throws, it
        // stays unsynced. The save persists every pending change in the context, not just these
        // flags.
        invoice.IsSyncedToLegacy = true;
        invoice.SyncedAt = TrueAppTime.TehranTime;
        await _dbContext.SaveChangesAsync(ct);
    }
}
