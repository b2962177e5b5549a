/*
 * Saves an edited sales invoice and carries every side effect into inventory, other invoices and
 * financial transactions. One call runs under a per-invoice semaphore from the shared static
 * _invoiceLocks dictionary, which serializes calls for the same id within this process, and inside
 * one database transaction. The invoice is loaded and checked (edit window, permissions, system
 * invoice, walk-in limits, duplicate cargo, settled rows). Input rows are then matched against
 * stored rows to change cargo inventory. Leftover stored rows are reassigned, moved to a
 * deductions invoice or deleted. Payments, the worker-fee and discount transactions, totals and
 * status are rebuilt, then the changes are saved, calibrated, committed and broadcast.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// The id selects both the invoice and its lock bucket. The input is mutated in place: its text
    /// fields are normalized before use. Any failure before the commit rolls the whole update back,
    /// including customers or persons created part way through.
    /// </summary>
    public async Task UpdateInvoiceAsync(int id, CreateUpdateSalesInvoiceDto input, CancellationToken cancellationToken = default)
    {
        // ==========================================
        // --- ۱. مدیریت سطوح قفل و تراکنش ---
        // ==========================================

        // ۲. دریافت سطل قفل (Lock Bucket) مخصوص همین فاکتور با قابلیت نمایندگی (await)
        var invoiceLock = _invoiceLocks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));

        // ۳. ورود به حالت صف قفل (فاکتورهای دیگر معلق می‌مانند، هیچ تردی مسدود نمی‌شود)
        await invoiceLock.WaitAsync(cancellationToken);
        // The wait sits before the try, so a wait that is cancelled, and so never took the slot,
        // is not followed by a Release in the finally block.
        try
        {
            // ۴. ایجاد و مدیریت تراکنش انبوه پایگاه داده
            using IDbContextTransaction transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            
                // The using declaration disposes the transaction when the block exits. On any
                // early throw, such as the not-found or permission checks, nothing is committed.
                _logger.LogInformation("شروع عملیات ویرایش/ثبت نهایی فاکتور فروش با شناسه {InvoiceId}. وضعیت جدید: {Status}",
                    id, input.Status);

                // ۱. بارگذاری فاکتور اصلی به همراه تمامی روابط وابسته
                var invoice = await _dbContext.SalesInvoices
                    .Include(x => x.Items)
                        .ThenInclude(i => i.CargoItem)
                            .ThenInclude(c => c.CargoReception)
                                .ThenInclude(r => r.Manifest)
                    .Include(x => x.Customer).ThenInclude(c => c.Person)
                    .Include(x => x.Payments)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

                // The same include chain that feeds the settled-row check (cargo item, reception,
                // manifest) must be loaded here. Otherwise those navigation properties would be
                // null and the check would treat every row as unsettled.
                if (invoice == null)
                {
                    _logger.LogWarning("ویرایش لغو شد: فاکتور با شناسه {InvoiceId} یافت نشد.", id);
                    throw new Exception("فاکتور یافت نشد.");
                }

                // --- ۲. بررسی مهلت ویرایش و مجوزهای امنیتی ---
                var editGraceHours = await _baseSettingService.GetValueAsync("System.DocumentEditGraceHours", 24, cancellationToken);

                // Both sides are read on the same Tehran clock. For example, with a grace of 24
                // hours, an invoice created 30 hours ago gives 30 > 24 and is past the window.
                var timeSinceCreation = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime - invoice.CreatedAt;
                bool isPastGracePeriod = timeSinceCreation.TotalHours > editGraceHours;

                // Draft and Saved invoices can always be edited. Any other status is refused only
                // when all three hold: the window has passed and the user has neither the
                // finalized-edit permission nor SuperAdmin.
                if (invoice.Status != SalesInvoiceStatus.Draft &&
                    invoice.Status != SalesInvoiceStatus.Saved &&
                    isPastGracePeriod &&
                    !_currentUserService.Permissions.Contains("Trading:SalesInvoices:Finalized:Edit") &&
                    !_currentUserService.Permissions.Contains("SuperAdmin"))
                {
                    throw new Exception($"مهلت مجاز ویرایش این فاکتور ({editGraceHours} ساعت) به پایان رسیده است. جهت اعمال تغییرات نیازمند دسترسی مدیریت هستید.");
                }

                // The legacy code set supplies the account ids used later: the completed-person
                // id, the worker account and the discount account.
                var legacyCodes =
                    await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes",
                        new LegacySystemCodesDto(), cancellationToken);

                // بررسی اینکه فاکتورهای تولید شده خودکار توسط صندوق دستکاری نشوند
                if (invoice.Customer?.Person?.LegacyId == legacyCodes.CompletedPerson.Id)
                {
                    // This refusal applies only when the invoice's current customer person carries
                    // the completed-person legacy id. It is checked against the stored customer,
                    // not the one in the input.
                    throw new Exception(
                        "امکان ویرایش دستی فاکتور سیستمی «تکمیل شد» وجود ندارد. جهت اعمال هرگونه تغییرات، باید موجودی کالا را از لیست «موجودی بار» باز کنید.");
                }

                // --- ۳. نرمال‌سازی ورودی‌ها به فارسی ---
                input.TemporaryCustomerName = input.TemporaryCustomerName?.ToPersianString();
                input.Note = input.Note?.ToPersianString();

                // ToPersianString runs on the item fields before rows are matched or saved, so the
                // stored comments come from the normalized text.
                if (input.Items != null)
                {
                    foreach (var itemDto in input.Items)
                    {
                        itemDto.ProductName = itemDto.ProductName?.ToPersianString();
                        itemDto.Title = itemDto.Title?.ToPersianString();
                        itemDto.Comment = itemDto.Comment?.ToPersianString();
                    }
                }

                // --- ۴. محدودیت ردیف محصول برای مشتریان متفرقه (ورودی) ---
                bool isWalkIn = !input.CustomerPersonId.HasValue &&
                                !input.CustomerId.HasValue && !string.IsNullOrWhiteSpace(input.TemporaryCustomerName);

                // A walk-in here means no person id, no customer id and a non-blank temporary
                // name. A negative generic customer id still counts as having a customer id, so it
                // is not treated as walk-in by this check.
                if (isWalkIn)
                {
                    // The default limit is one row when the setting is missing.
                    var maxItemsForWalkIn = await _baseSettingService.GetValueAsync("SalesInvoice.MaxItemsForWalkInCustomer", 1, cancellationToken);
                    
                    // A limit of zero or less turns the row cap off. With the default of 1, an
                    // input with two rows is rejected.
                    if (maxItemsForWalkIn > 0 && input.Items != null && input.Items.Count > maxItemsForWalkIn)
                    {
                        throw new Exception($"برای مشتری متفرقه، حداکثر مجاز به فروش {maxItemsForWalkIn} ردیف کالا می‌باشید.");
                    }
                    
                    // مسدودسازی ثبت دریافت چک و خرج چک برای مشتری متفرقه
                    if (input.Payments != null && input.Payments.Any(p => p.Type == PaymentMethod.Cheque || p.Type == PaymentMethod.EndorsedCheque))
                    {
                        // Both received cheques and endorsed cheques are refused for walk-in
                        // input, whatever the row count.
                        throw new Exception("ثبت دریافت/خرج چک برای مشتری متفرقه مجاز نمی‌باشد.");
                    }
                }

                // --- ۵. ضد تکرار در قالب تک بازه‌ای ---
                if (input.Items != null && input.Items.Where(i => i.CargoItemId.HasValue).GroupBy(i => i.CargoItemId.Value).Where(g => g.Count() > 1).ToList().Any())
                {
                    // The settings are only fetched when at least one cargo id appears on two or
                    // more input rows, for example two rows that both point at cargo 7.
                    var rules = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
                    
                    // Duplicates are allowed only when both hold: the invoice is a single sale and
                    // the setting permits duplicates in single sales.
                    if (!invoice.IsSingleSale || !rules.AllowDuplicateCargoInSingleSale)
                    {
                        throw new Exception("ثبت کالای تکراری در فاکتور مجاز نیست. لطفاً مقادیر را در یک ردیف تجمیع کنید.");
                    }
                }

                // The system settings also supply the amount rounding step used for line totals
                // further down.
                var systemSettings = await _settingsService.GetSystemSettingsAsync(cancellationToken);
                
                // The decimal places are capped at two. A configured 3 becomes 2 and a configured
                // 1 stays 1, so weights and quantities are never stored with more than two
                // decimals.
                var safeWeightDecimals = Math.Min(systemSettings.WeightDecimalPlaces, 2);
                var safeQtyDecimals = Math.Min(systemSettings.QuantityDecimalPlaces, 2);
                
                // This is set when any input row's cargo reception has no source. It then forces
                // NeedsReview ahead of every other status rule when the status is recomputed.
                var hasDebtAdjustment = false;
                
                // تفکیک تراکنش‌های عادی از تراکنش‌های سیستمی صافی
                var userPayments = invoice.Payments
                    .Where(p => string.IsNullOrEmpty(p.TrackingCode) || 
                                (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))
                    .ToList();
                    
                // The two filters are exact complements. Every stored payment lands in one list:
                // user payments are reconciled against the input, and system payments are the
                // worker and discount entries managed by SyncSystemTransaction.
                var systemPayments = invoice.Payments
                    .Where(p => !string.IsNullOrEmpty(p.TrackingCode) && 
                                (p.TrackingCode.StartsWith("Invoice_Worker_") || p.TrackingCode.StartsWith("Invoice_Discount_")))
                    .ToList();

                // دریافت تنظیمات حسابداری برای کدگذاری سند
                var financeSettings = await _settingsService.GetFinanceSettingsAsync(cancellationToken);
                // The code width is both the padding for new document codes and the suffix length
                // parsed back out of existing ones.
                var financeCodeDigits = financeSettings.CodeDigits;

                // Receipt codes use the prefix from GetDailyCodeSearchPrefix(4) and payment codes
                // use the one from GetDailyCodeSearchPrefix(5). The two counters run separately.
                var prefixStrRec = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime.GetDailyCodeSearchPrefix(4);
                // IgnoreQueryFilters makes codes on rows hidden by query filters count too, so a
                // new code does not repeat one already stored under the same prefix.
                var existingReceiptCodes = await _dbContext.FinancialTransactions
                    .IgnoreQueryFilters()
                    .Where(x => x.DocumentCode.StartsWith(prefixStrRec))
                    .Select(x => x.DocumentCode)
                    .ToListAsync(cancellationToken);
                // The next number is the highest numeric suffix plus one. For example, with 4
                // digits and codes ending in 0007 and 0012, the counter starts at 13. With no
                // codes it starts at 1.
                var paymentCounterRec = existingReceiptCodes.Any() ? existingReceiptCodes.Max(x => int.Parse(x.Substring(x.Length - financeCodeDigits))) + 1 : 1;
                
                var prefixStrPay = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime.GetDailyCodeSearchPrefix(5);
                var existingPaymentCodes = await _dbContext.FinancialTransactions
                    .IgnoreQueryFilters()
                    .Where(x => x.DocumentCode.StartsWith(prefixStrPay))
                    .Select(x => x.DocumentCode)
                    .ToListAsync(cancellationToken);
                // The payment counter is taken the same way from the second prefix and is used
                // only for system transactions in the Payment direction.
                var paymentCounterPay = existingPaymentCodes.Any() ? existingPaymentCodes.Max(x => int.Parse(x.Substring(x.Length - financeCodeDigits))) + 1 : 1;
                // When this is true, a LookupDataChanged broadcast for customers is sent after the
                // commit.
                var newCustomerCreated = false;

                // ردیف‌هایی که صافی آن‌ها بسته شده است نباید حذف یا تغییر کنند
                var settledItems = invoice.Items
                    .Where(i => (i.CargoItem?.IsSettledInLegacy ?? false) || (i.CargoItem?.CargoReception?.Manifest?.IsSettledInLegacy ?? false))
                    .ToList();

                // Each settled row must still appear in the input with the same cargo id,
                // quantity, weight and price. Otherwise the whole update is refused before any
                // inventory moves.
                foreach (var settledItem in settledItems)
                {
                    // Settled here means the cargo item or its manifest is flagged as settled in
                    // the legacy system. The comparison uses the raw input values, before
                    // rounding.
                    var matchedDto = input.Items?.FirstOrDefault(i =>
                        i.CargoItemId == settledItem.CargoItemId &&
                        i.Quantity == settledItem.Quantity &&
                        i.Weight == settledItem.Weight &&
                        i.Price == settledItem.Price);

                    if (matchedDto == null)
                    {
                        throw new Exception("شما مجاز به حذف یا تغییر مقادیر ردیفی که صافی آن بسته شده است، نمی‌باشید.");
                    }
                }

                await _baseSettingService.GetValueAsync("SalesInvoice.AllowNegativeInventory", true, cancellationToken);

                // This list is the pool of stored rows not yet matched by an input row. Whatever
                // is left in it after the input loop is reassigned, moved to deductions or
                // deleted.
                var availableExistingItems = invoice.Items.ToList();
                // The list holds the ids of both the old and the new cargo items, so every cargo
                // touched in either direction is covered. The same list drives the inventory
                // calibration after saving, and it can contain repeats.
                var cargoIdsToLock = availableExistingItems
                    .Where(i => i.CargoItemId.HasValue)
                    .Select(i => i.CargoItemId!.Value)
                    .Concat(input.Items?.Where(i => i.CargoItemId.HasValue).Select(i => i.CargoItemId!.Value) ?? Enumerable.Empty<int>())
                    .ToList();

                // This is awaited before any cargo item is loaded or changed in the row loop.
                await LockCargoItemsAsync(cargoIdsToLock, cancellationToken);

                // Only invoices that receive reassigned rows are collected here. Each one gets an
                // InvoiceExternallyUpdated event after the commit, and deduction invoices are not
                // added.
                var modifiedInvoices = new HashSet<SalesInvoice>();

                // For a Saved invoice every stored row is removed and the pool is emptied. Every
                // input row is then handled as a new row, and the leftover loop has no rows of
                // this invoice to process.
                if (invoice.Status == SalesInvoiceStatus.Saved)
                {
                    _dbContext.SalesInvoiceItems.RemoveRange(invoice.Items);
                    invoice.Items.Clear();
                    availableExistingItems.Clear();
                }

                // When only a person id is sent, it is resolved to that person's customer, and a
                // new in-person customer is created if none exists.
                if (input.CustomerPersonId.HasValue && !input.CustomerId.HasValue)
                {
                    var existingCustomer = await _dbContext.Customers.FirstOrDefaultAsync(c => c.PersonId == input.CustomerPersonId.Value, cancellationToken);
                    if (existingCustomer != null)
                    {
                        invoice.CustomerId = existingCustomer.Id;
                    }
                    else
                    {
                        var newCust = new Customer { PersonId = input.CustomerPersonId.Value, CategoryId = null, Type = CustomerType.InPerson };
                        _dbContext.Customers.Add(newCust);
                        // The save is needed to obtain the new customer's id. It also writes every
                        // change tracked so far, such as removed rows, but all of it stays inside
                        // the open transaction.
                        await _dbContext.SaveChangesAsync(cancellationToken);
                        invoice.CustomerId = newCust.Id;
                        newCustomerCreated = true;
                    }
                }
                else if (input.CustomerId.HasValue && input.CustomerId.Value < 0)
                {
                    // A negative id marks the generic customer. The link is cleared and a blank
                    // name falls back to the default walk-in label.
                    invoice.CustomerId = null;
                    invoice.TemporaryCustomerName = string.IsNullOrWhiteSpace(input.TemporaryCustomerName) ? "مشتریان متفرقه" : input.TemporaryCustomerName;
                }
                else
                {
                    // A null customer id clears the link. The temporary name is stored as given,
                    // after its earlier normalization.
                    invoice.CustomerId = input.CustomerId;
                    invoice.TemporaryCustomerName = input.TemporaryCustomerName;
                }

                // The input status is written first. For any status other than Draft or Saved, it
                // is overwritten by the status rules further down.
                invoice.Status = input.Status;
                invoice.DefaultScaleId = input.DefaultScaleId;
                invoice.Note = input.Note;

                // Rounding is to whole units with the default midpoint-to-even rule, so 12,345.6
                // becomes 12,346 and 2.5 becomes 2.
                invoice.Discount = Math.Round(input.Discount ?? 0, 0);
                invoice.WorkerFee = Math.Round(input.WorkerFee ?? 0, 0);
                // The total is rebuilt from zero by adding each processed input row's line total
                // in the loop below.
                invoice.TotalAmount = 0;

                // These settings supply the negative-inventory default used when a product has no
                // override of its own.
                var rulesForPayments = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);

                foreach (var itemDto in input.Items ?? Enumerable.Empty<CreateUpdateSalesInvoiceItemDto>())
                {
                    // A row without a cargo id is skipped entirely. It adds nothing to the total
                    // and is not stored.
                    if (!itemDto.CargoItemId.HasValue) continue;

                    // There is one query per input row. The manifest, its receptions and their
                    // items are loaded with the cargo item so the manifest status can be
                    // re-evaluated afterwards.
                    var cargoItem = await _dbContext.CargoItems
                        .Include(c => c.Product)
                        .Include(c => c.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                        .AsSplitQuery()
                        .FirstOrDefaultAsync(c => c.Id == itemDto.CargoItemId, cancellationToken);

                    // Throwing here leaves the transaction uncommitted, so every earlier change in
                    // this call is discarded.
                    if (cargoItem == null) throw new Exception("موجودی بار مورد نظر یافت نشد.");

                    // A missing weight or quantity becomes 0, and the price is rounded to whole
                    // units.
                    var safeWeight = Math.Round(itemDto.Weight ?? 0, safeWeightDecimals);
                    var safeQuantity = Math.Round(itemDto.Quantity ?? 0, safeQtyDecimals);
                    var safePrice = Math.Round(itemDto.Price ?? 0, 0);

                    // The product's own setting wins when it is set, and otherwise the invoice
                    // settings decide.
                    bool allowNegative = cargoItem.Product.AllowNegativeInventory ?? rulesForPayments.AllowNegativeInventory;
                    if (cargoItem.CargoReception?.SourceId == null) hasDebtAdjustment = true;

                    // The range check runs only when both bounds exist. For example, min 100,000
                    // and max 300,000 allow 50,000 to 600,000; a price of 40,000 then needs a
                    // comment.
                    if (cargoItem.MinPrice.HasValue && cargoItem.MaxPrice.HasValue)
                    {
                        var minAllowed = cargoItem.MinPrice.Value / 2m;
                        var maxAllowed = cargoItem.MaxPrice.Value * 2m;
                        
                        if (safePrice < minAllowed || safePrice > maxAllowed)
                        {
                            if (string.IsNullOrWhiteSpace(itemDto.Comment))
                            {
                                throw new Exception("فی وارد شده برای محصول خارج از بازه مجاز است. ثبت توضیحات الزامی است.");
                            }
                        }
                    }

                    // A net-weight row stores its weight as net and sets gross to 0. A gross row
                    // subtracts packaging per unit to get net.
                    decimal netWeight = 0;
                    decimal grossWeight = 0;
                    
                    if (itemDto.IsNetWeight)
                    {
                        netWeight = safeWeight;
                        grossWeight = 0;
                    }
                    else
                    {
                        grossWeight = safeWeight;
                        var packWeight = Math.Round(cargoItem.PackagingWeight ?? 0, safeWeightDecimals);
                        // For example, a gross weight of 120 with 10 units and packaging of 1.5
                        // gives 120 − 15 = 105. The result is clamped at 0 when packaging exceeds
                        // the gross weight.
                        netWeight = Math.Max(0, safeWeight - (safeQuantity * packWeight));
                    }
                    
                    netWeight = Math.Round(netWeight, safeWeightDecimals);
                    var rawTotal = netWeight * safePrice;
                    // A line total sent by the client is used as it is. Otherwise the total is
                    // floored to the rounding step: 105 × 12,345 = 1,296,225, which becomes
                    // 1,296,000 with a step of 1,000. With no step it is rounded to whole units.
                    var itemTotal = itemDto.LineTotal ?? (systemSettings.AmountRoundingStep > 0 ? Math.Floor(rawTotal / systemSettings.AmountRoundingStep) * systemSettings.AmountRoundingStep : Math.Round(rawTotal, 0));

                    invoice.TotalAmount += itemTotal;

                    // The match uses the raw input values. An edited quantity, weight or price
                    // finds no match, so it is added as a new row and its old row goes to the
                    // leftover loop. That loop returns the old amounts to inventory.
                    var existingItem = availableExistingItems.FirstOrDefault(i =>
                        i.CargoItemId == itemDto.CargoItemId &&
                        i.Quantity == itemDto.Quantity &&
                        i.Weight == itemDto.Weight &&
                        i.Price == itemDto.Price);

                    if (existingItem != null)
                    {
                        // Removing the matched row from the pool means each stored row can be
                        // matched by at most one input row.
                        availableExistingItems.Remove(existingItem);
                        
                        // Because the match needed equal raw values, these differences come only
                        // from rounding the input. They can be nonzero, for example, when a stored
                        // value has more decimals than the current cap.
                        var qtyDiff = Math.Round(safeQuantity - existingItem.Quantity, safeQtyDecimals);
                        var weightDiff = Math.Round(safeWeight - existingItem.Weight, safeWeightDecimals);
                        
                        // Only an increase is checked. For example, a remaining quantity of 3 with
                        // a difference of 5 fails. The quantity check needs a cargo with quantity
                        // above zero, and the weight check needs weight-controlled cargo with
                        // weight above zero.
                        bool errorHasQty = cargoItem.Quantity > 0 && qtyDiff > 0 && cargoItem.RemainQuantity < qtyDiff;
                        bool errorHasWeight = cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0 && weightDiff > 0 && cargoItem.RemainWeight < weightDiff;

                        if (!allowNegative && (errorHasQty || errorHasWeight))
                        {
                            throw new Exception($"موجودی بار برای {cargoItem.ProductName} جهت افزایش مقادیر کافی نیست.");
                        }

                        if (qtyDiff != 0 || weightDiff != 0)
                        {
                            // With no client log, the server appends an entry holding the time and
                            // the new quantity and weight to the stored JSON list. A client log
                            // replaces the stored one whole.
                            if (string.IsNullOrEmpty(itemDto.TrackingLog))
                            {
                                var qLog = !string.IsNullOrWhiteSpace(existingItem.TrackingLog)
                                    ? JsonSerializer.Deserialize<List<object>>(existingItem.TrackingLog) ?? new List<object>()
                                    : new List<object>();
                                var uTime = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime;
                                var tStr = uTime.ToString("HH:mm") + " " + uTime.ToPersianDateString("/");
                                qLog.Add(new { t = tStr, q = safeQuantity, w = safeWeight });
                                existingItem.TrackingLog = JsonSerializer.Serialize(qLog);
                            }
                            else
                            {
                                existingItem.TrackingLog = itemDto.TrackingLog;
                            }
                            // The closed flag is read before the decrease so that only the change
                            // from open to closed triggers base-value finalization.
                            bool wasClosed = cargoItem.IsClosed;
                            cargoItem.DecreaseInventory(qtyDiff, weightDiff, allowNegative);
                            if (!wasClosed && cargoItem.IsClosed)
                            {
                                var cargoProperties = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
                                if (cargoProperties.AutoFixBaseValuesOnClose)
                                {
                                    // When finalization reports a change, the manifest is marked
                                    // unsynced so the legacy sync picks it up again.
                                    if (cargoItem.FinalizeBaseValues(isManualClose: false))
                                    {
                                        if (cargoItem.CargoReception?.Manifest != null) cargoItem.CargoReception.Manifest.IsSyncedToLegacy = false;
                                    }
                                }
                            }

                            // The manifest status is re-evaluated after every inventory change on
                            // a row.
                            cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                        }
                        else
                        {
                            // With no quantity or weight change, no inventory moves, but a
                            // client-sent log still replaces the stored one.
                            if (!string.IsNullOrEmpty(itemDto.TrackingLog)) existingItem.TrackingLog = itemDto.TrackingLog;
                        }

                        // Price history follows the same rule as the quantity log: the server
                        // appends the time and the price when there is no client log, and a client
                        // log replaces it.
                        if (existingItem.Price != safePrice)
                        {
                            if (string.IsNullOrEmpty(itemDto.PriceTrackingLog))
                            {
                                var pLog = !string.IsNullOrWhiteSpace(existingItem.PriceTrackingLog)
                                    ? JsonSerializer.Deserialize<List<object>>(existingItem.PriceTrackingLog) ?? new List<object>()
                                    : new List<object>();
                                var uTime = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime;
                                var tStr = uTime.ToString("HH:mm") + " " + uTime.ToPersianDateString("/");
                                pLog.Add(new { t = tStr, p = safePrice });
                                existingItem.PriceTrackingLog = JsonSerializer.Serialize(pLog);
                            }
                            else
                            {
                                existingItem.PriceTrackingLog = itemDto.PriceTrackingLog;
                            }
                        }
                        else if (!string.IsNullOrEmpty(itemDto.PriceTrackingLog))
                        {
                            existingItem.PriceTrackingLog = itemDto.PriceTrackingLog;
                        }

                        // The stored row is overwritten with the rounded values and the recomputed
                        // net, gross and total, so it always matches what was added to the invoice
                        // total.
                        existingItem.Quantity = safeQuantity;
                        existingItem.Weight = safeWeight;
                        existingItem.IsNetWeight = itemDto.IsNetWeight;
                        existingItem.NetWeight = netWeight;
                        existingItem.GrossWeight = grossWeight;
                        existingItem.Price = safePrice;
                        existingItem.LineTotal = itemTotal;
                        existingItem.Comment = itemDto.Comment;
                        existingItem.ScaleId = itemDto.ScaleId;
                        existingItem.ScaleNumber = itemDto.ScaleNumber;
                        existingItem.WeighingTime = itemDto.WeighingTime;
                    }
                    else 
                    {
                        // A new row takes its full quantity and weight from the cargo, so the
                        // check compares the whole amount with what remains rather than a
                        // difference.
                        bool errorHasQty = cargoItem.Quantity > 0 && cargoItem.RemainQuantity < safeQuantity;
                        bool errorHasWeight = cargoItem.ControlMethod == InventoryControlMethod.Weight && cargoItem.Weight > 0 && cargoItem.RemainWeight < safeWeight;

                        if (!allowNegative && (errorHasQty || errorHasWeight))
                        {
                            throw new Exception($"موجودی بار برای {cargoItem.ProductName} کافی نیست.");
                        }

                        bool wasClosed = cargoItem.IsClosed;
                        // The inventory decrease, the close handling and the status re-evaluation
                        // mirror the matched-row path, but use the full amounts.
                        cargoItem.DecreaseInventory(safeQuantity, safeWeight, allowNegative);
                        if (!wasClosed && cargoItem.IsClosed)
                        {
                            var cargoProperties = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
                            if (cargoProperties.AutoFixBaseValuesOnClose)
                            {
                                if (cargoItem.FinalizeBaseValues(isManualClose: false))
                                {
                                    if (cargoItem.CargoReception?.Manifest != null) cargoItem.CargoReception.Manifest.IsSyncedToLegacy = false;
                                }
                            }
                        }

                        cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();

                        // New rows take the client's tracking logs as they are. No server entry is
                        // appended for them.
                        invoice.Items.Add(new SalesInvoiceItem
                        {
                            CargoItemId = itemDto.CargoItemId,
                            ProductId = itemDto.ProductId,
                            Quantity = safeQuantity,
                            Weight = safeWeight,
                            IsNetWeight = itemDto.IsNetWeight,
                            NetWeight = netWeight,
                            GrossWeight = grossWeight,
                            Price = safePrice,
                            LineTotal = itemTotal,
                            Comment = itemDto.Comment,
                            ScaleId = itemDto.ScaleId,
                            ScaleNumber = itemDto.ScaleNumber,
                            WeighingTime = itemDto.WeighingTime,
                            TrackingLog = itemDto.TrackingLog,
                            PriceTrackingLog = itemDto.PriceTrackingLog
                        });
                    }
                }

                // This reads the same legacy code key again, here for the deductions account id
                // and title.
                var legacyCodesDeductions = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), cancellationToken);
                var deductionsLegacyId = legacyCodesDeductions.DeductionsAccount.Id;
                var deductionsTitle = legacyCodesDeductions.DeductionsAccount.Title;

                // Each leftover stored row ends in one of three ways: reassigned to another
                // invoice, moved to the day's deductions invoice, or deleted with its inventory
                // returned.
                foreach (var oldItem in availableExistingItems)
                {
                    // An assignment is matched by cargo id, and the first match wins.
                    var assignment = input.AssignedCargoItems?.FirstOrDefault(a => a.CargoItemId == oldItem.CargoItemId);

                    if (assignment != null)
                    {
                        var targetAssignCustId = assignment.CustomerId;
                        
                        // تعیین خودکار مشتری مرکزی در صورت شناسایی هویت شخصی
                        if (assignment.CustomerPersonId.HasValue && !targetAssignCustId.HasValue)
                        {
                            // As with the invoice's own customer, a person id without a customer
                            // id is resolved to that person's customer, or a new in-person
                            // customer is created and saved to obtain its id.
                            var cust = await _dbContext.Customers.FirstOrDefaultAsync(c => c.PersonId == assignment.CustomerPersonId.Value, cancellationToken);
                            if (cust != null) 
                            {
                                targetAssignCustId = cust.Id;
                            }
                            else
                            {
                                var newCust = new Customer { PersonId = assignment.CustomerPersonId.Value, CategoryId = null, Type = CustomerType.InPerson };
                                _dbContext.Customers.Add(newCust);
                                await _dbContext.SaveChangesAsync(cancellationToken);
                                targetAssignCustId = newCust.Id;
                            }
                        }

                        SalesInvoice? targetInvoice = null;
                        // Only a positive target id is looked up. An unknown id leaves the target
                        // null, and a new invoice is created below.
                        if (assignment.TargetInvoiceId.HasValue && assignment.TargetInvoiceId.Value > 0)
                        {
                            targetInvoice = await _dbContext.SalesInvoices
                                .Include(x => x.Items)
                                .Include(x => x.Payments)
                                .FirstOrDefaultAsync(x => x.Id == assignment.TargetInvoiceId.Value, cancellationToken);

                            // A Saved target that receives a row is moved to NeedsReview so it
                            // goes through the status rules below.
                            if (targetInvoice != null && targetInvoice.Status == SalesInvoiceStatus.Saved)
                            {
                                targetInvoice.Status = SalesInvoiceStatus.NeedsReview;
                            }
                        }

                        if (targetInvoice == null)
                        {
                            var invoiceRules = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
                            var targetDate = (invoice.FinalizedAt ?? invoice.CreatedAt).Date;
                            
                            // The new invoice code is the date prefix plus a padded counter. For
                            // example, with 4 digits and a highest suffix of 41, the new suffix is
                            // "0042". The whole remainder after the prefix must parse as an
                            // integer.
                            var prefixStr = targetDate.GetDailyCodeSearchPrefix(3);
                            var existingInvoiceCodes = await _dbContext.SalesInvoices.IgnoreQueryFilters()
                                .Where(x => x.InvoiceCode.StartsWith(prefixStr))
                                .Select(x => x.InvoiceCode) 
                                .ToListAsync(cancellationToken);
                            // Invoices added earlier in this update are not saved yet, so their codes
                            // are counted too.
                            existingInvoiceCodes.AddRange(_dbContext.SalesInvoices.Local.Select(x => x.InvoiceCode).Where(x => x.StartsWith(prefixStr)));
                                
                            var counter = existingInvoiceCodes.Any() ? existingInvoiceCodes.Max(x => int.Parse(x.Substring(prefixStr.Length))) + 1 : 1;
                            var newCode = prefixStr + counter.ToString($"D{invoiceRules.CodeDigits}");

                            // The new invoice is dated to the source invoice's finalized date, or
                            // to its creation date, and starts in NeedsReview. A temporary name is
                            // kept only when no customer id is set.
                            targetInvoice = new SalesInvoice
                            {
                                LocationId = invoice.LocationId,
                                InvoiceCode = newCode,
                                CustomerId = targetAssignCustId,
                                TemporaryCustomerName = targetAssignCustId.HasValue ? null : assignment.TemporaryCustomerName,
                                Status = SalesInvoiceStatus.NeedsReview,
                                CreatedAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime,
                                FinalizedAt = targetDate,
                                IsSingleSale = false
                            };
                            _dbContext.SalesInvoices.Add(targetInvoice);
                        }

                        // For a new target the id is still 0. Setting the navigation lets the save
                        // fill in the real key. The Contains check keeps the row from being added
                        // twice.
                        invoice.Items.Remove(oldItem);
                        oldItem.SalesInvoiceId = targetInvoice.Id; 
                        oldItem.SalesInvoice = targetInvoice; 
                        // A reassigned row is no longer tied to an original invoice, unlike rows
                        // moved to deductions.
                        oldItem.OriginalInvoiceId = null;
                        if (!targetInvoice.Items.Contains(oldItem)) targetInvoice.Items.Add(oldItem);

                        // Paid amounts count only successful, non-deleted user payments. For
                        // example, lines of 500,000 plus a fee of 20,000 with 300,000 paid give a
                        // final of 520,000 and a credit of 220,000.
                        targetInvoice.TotalAmount = targetInvoice.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
                        targetInvoice.FinalAmount = targetInvoice.TotalAmount - targetInvoice.Discount + targetInvoice.WorkerFee;
                        targetInvoice.CreditAmount = targetInvoice.FinalAmount - (targetInvoice.Payments?.Where(p => !p.IsDeleted && p.Status == PaymentStatus.Success &&
                            (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))).Sum(p => p.Amount) ?? 0);
                        targetInvoice.IsSyncedToLegacy = false;

                        // The rules are tried in this order: no live rows gives Saved; then
                        // non-positive quantity, weight or price; then credit below −1 is
                        // Overpaid, credit up to 1 is Settled, credit within 1 of the final amount
                        // is Credit, and anything else is PartiallyPaid.
                        if (targetInvoice.Status != SalesInvoiceStatus.Draft && targetInvoice.Status != SalesInvoiceStatus.Saved)
                        {
                            if (!targetInvoice.Items.Any(i => !i.IsDeleted))
                            {
                                targetInvoice.Status = SalesInvoiceStatus.Saved;
                            }
                            else
                            {
                                bool hasNegative = targetInvoice.Items.Any(i => !i.IsDeleted && i.Quantity <= 0);
                                bool hasZeroWeight = targetInvoice.Items.Any(i => !i.IsDeleted && i.Weight <= 0);
                                bool hasZeroPrice = targetInvoice.Items.Any(i => !i.IsDeleted && i.Price <= 0);

                                if (hasNegative) targetInvoice.Status = SalesInvoiceStatus.NeedsReview;
                                else if (hasZeroWeight) targetInvoice.Status = SalesInvoiceStatus.NoWeight;
                                else if (hasZeroPrice) targetInvoice.Status = SalesInvoiceStatus.NoPrice;
                                else if (targetInvoice.CreditAmount < -1.0m) targetInvoice.Status = SalesInvoiceStatus.Overpaid;
                                else if (targetInvoice.CreditAmount <= 1.0m) targetInvoice.Status = SalesInvoiceStatus.Settled;
                                else if (Math.Abs(targetInvoice.CreditAmount - targetInvoice.FinalAmount) < 1.0m) targetInvoice.Status = SalesInvoiceStatus.Credit;
                                else targetInvoice.Status = SalesInvoiceStatus.PartiallyPaid;
                            }
                        }

                        modifiedInvoices.Add(targetInvoice);
                        continue; 
                    }

                    // A row whose cargo id is in the deductions list is moved to the day's
                    // deductions invoice instead of being deleted.
                    if (input.MovedToDeductionsCargoItemIds != null && oldItem.CargoItemId != null && input.MovedToDeductionsCargoItemIds.Contains(oldItem.CargoItemId.Value))
                    {
                        // The deductions customer is found through its person's legacy id. The
                        // person and customer are created if missing, then saved to obtain the
                        // customer id.
                        var customer = await _dbContext.Customers.Include(c => c.Person).FirstOrDefaultAsync(c => c.Person.LegacyId == deductionsLegacyId, cancellationToken);
                        if (customer == null)
                        {
                            var deductionsPerson = await _dbContext.Persons.FirstOrDefaultAsync(p => p.LegacyId == deductionsLegacyId, cancellationToken);
                            if (deductionsPerson == null)
                            {
                                deductionsPerson = new Person { FullName = deductionsTitle, LegacyId = deductionsLegacyId, IsSyncedToLegacy = false };
                                _dbContext.Persons.Add(deductionsPerson);
                            }
                            customer = new Customer { Person = deductionsPerson, Type = CustomerType.InPerson };
                            _dbContext.Customers.Add(customer);
                            await _dbContext.SaveChangesAsync(cancellationToken);
                        }

                        // The day runs from midnight to one tick before the next midnight, and is
                        // taken from the source invoice's finalized date, or its creation date.
                        var targetDate = (invoice.FinalizedAt ?? invoice.CreatedAt).Date;
                        var targetDateEnd = targetDate.AddDays(1).AddTicks(-1);

                        // A deduction invoice added earlier in this update is not saved yet, so it is
                        // looked up among the tracked ones first.
                        var deductionInvoice = _dbContext.SalesInvoices.Local.FirstOrDefault(x => x.Id == 0 && x.CustomerId == customer.Id && x.FinalizedAt == targetDate) ?? await _dbContext.SalesInvoices
                            .Include(x => x.Items)
                            .Include(x => x.Payments)
                            .FirstOrDefaultAsync(x => x.CustomerId == customer.Id && x.FinalizedAt != null && x.FinalizedAt >= targetDate && x.FinalizedAt <= targetDateEnd && x.Status != SalesInvoiceStatus.Saved && x.Status != SalesInvoiceStatus.Draft, cancellationToken);

                        // The stored lookup skips Draft and Saved invoices. A new deductions
                        // invoice is created with the next daily code, counted in the same way as
                        // for reassignment.
                        if (deductionInvoice == null)
                        {
                            var invoiceRules = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);

                            var prefixStr = targetDate.GetDailyCodeSearchPrefix(3);
                            var existingInvoiceCodes = await _dbContext.SalesInvoices.IgnoreQueryFilters()
                                .Where(x => x.InvoiceCode.StartsWith(prefixStr))
                                .Select(x => x.InvoiceCode)
                                .ToListAsync(cancellationToken);
                            existingInvoiceCodes.AddRange(_dbContext.SalesInvoices.Local.Select(x => x.InvoiceCode).Where(x => x.StartsWith(prefixStr)));
                            var counter = existingInvoiceCodes.Any()
                                ? existingInvoiceCodes.Max(x => int.Parse(x.Substring(prefixStr.Length))) + 1
                                : 1;
                            var newCode = prefixStr + counter.ToString($"D{invoiceRules.CodeDigits}");

                            deductionInvoice = new SalesInvoice
                            {
                                LocationId = invoice.LocationId,
                                InvoiceCode = newCode,
                                CustomerId = customer.Id,
                                Status = SalesInvoiceStatus.NeedsReview,
                                CreatedAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime,
                                FinalizedAt = targetDate,
                                IsSingleSale = false,
                                Note = "ایجاد خودکار بابت کسورات و اضافات صندوق"
                            };
                            _dbContext.SalesInvoices.Add(deductionInvoice);
                        }

                        invoice.Items.Remove(oldItem);
                        oldItem.SalesInvoiceId = deductionInvoice.Id; 
                        oldItem.SalesInvoice = deductionInvoice; 
                        // Unlike a reassignment, the moved row records the source invoice as its
                        // original.
                        oldItem.OriginalInvoiceId = invoice.Id;  // ذخیره ریشه فاکتور اصلی کالا

                        if (!deductionInvoice.Items.Contains(oldItem))
                            deductionInvoice.Items.Add(oldItem);

                        deductionInvoice.TotalAmount = deductionInvoice.Items.Where(i => !i.IsDeleted).Sum(i => i.LineTotal);
                        deductionInvoice.FinalAmount = deductionInvoice.TotalAmount - deductionInvoice.Discount + deductionInvoice.WorkerFee;
                        // The deductions invoice's credit is set to its full final amount, and no
                        // payments are subtracted.
                        deductionInvoice.CreditAmount = deductionInvoice.FinalAmount;
                        deductionInvoice.IsSyncedToLegacy = false;
                        
                        continue;
                    }

                    // The row is deleted: its amounts are returned to the cargo, and its legacy
                    // link is queued for deletion.
                    invoice.Items.Remove(oldItem);

                    if (oldItem.CargoItemId.HasValue)
                    {
                        var cargoItem = await _dbContext.CargoItems
                            .Include(c => c.Product)
                            .Include(c => c.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Receptions).ThenInclude(r => r.Items)
                            .AsSplitQuery()
                            .FirstOrDefaultAsync(c => c.Id == oldItem.CargoItemId.Value, cancellationToken);

                        if (cargoItem != null)
                        {
                            // The stored quantity and weight go back to the cargo. If the cargo
                            // item no longer exists, this step is skipped and the row is still
                            // removed.
                            cargoItem.IncreaseInventory(oldItem.Quantity, oldItem.Weight);
                            cargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                        }
                    }

                    if (oldItem.LegacyMizanId != null) 
                        _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "Mizan", LegacyId = oldItem.LegacyMizanId.Value });

                    _dbContext.SalesInvoiceItems.Remove(oldItem);
                }

                // When no live rows remain, the discount and worker fee are zeroed, so no system
                // transactions are kept below, and any legacy record of the invoice is queued for
                // deletion.
                if (!invoice.Items.Any(i => !i.IsDeleted))
                {
                    invoice.Discount = 0;
                    invoice.WorkerFee = 0;
                    if (invoice.LegacyPardarId > 0)
                    {
                        _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = invoice.LegacyPardarId.Value });
                        invoice.LegacyPardarId = null;
                    }
                }

                // For example, rows of 800,000, a discount of 30,000 and a worker fee of 10,000
                // give 780,000.
                invoice.FinalAmount = invoice.TotalAmount - invoice.Discount + invoice.WorkerFee;

                // The person id is taken from the input, or from the resolved customer. It stays
                // null for a walk-in, which makes SyncSystemTransaction remove the customer-side
                // entries.
                var personId = input.CustomerPersonId;
                if (!personId.HasValue && invoice.CustomerId.HasValue)
                {
                    var cust = await _dbContext.Customers.FirstOrDefaultAsync(c => c.Id == invoice.CustomerId.Value, cancellationToken);
                    personId = cust?.PersonId;
                }

                decimal newCash = 0, newPos = 0, newTotalPaid = 0;
                // Only successful payments with a positive amount are kept. A stored user payment
                // left out of this list is deleted further down unless it failed.
                var payToUpdate = input.Payments
                    ?.Where(p => p.Status == PaymentStatus.Success && p.Amount > 0)
                    .ToList() ?? new List<SalesInvoicePaymentDto>();


                foreach (var p in payToUpdate)
                {
                    var rPayAmount = Math.Round(p.Amount ?? 0, 0);
                    // Every kept payment adds to the paid total, whatever its method. Only cash
                    // and POS are also summed on their own.
                    newTotalPaid += rPayAmount;
                    
                    var existingPay = userPayments.FirstOrDefault(up => up.Id == p.Id);
                    // An id not already on the invoice can adopt an existing transaction, but only
                    // one tied to no invoice and no manifest.
                    if (existingPay == null && p.Id > 0)
                    {
                        existingPay = await _dbContext.FinancialTransactions.FirstOrDefaultAsync(x => x.Id == p.Id && x.SalesInvoiceId == null && x.CargoManifestId == null, cancellationToken);

                        if (existingPay != null)
                        {
                            existingPay.SalesInvoiceId = invoice.Id;
                            invoice.Payments.Add(existingPay);
                            userPayments.Add(existingPay);
                        }
                    }

                    decimal feeAmount = 0;
                    if (p.TransactionTypeId.HasValue)
                    {
                        var feeRule = await _dbContext.BankTransactionFeeRules
                            .FirstOrDefaultAsync(r => r.TransactionTypeId == p.TransactionTypeId.Value, cancellationToken);

                        if (feeRule != null)
                        {
                            // The percentage is a fraction applied directly. For example, fixed
                            // 5,000 and 0.001 on 25,000,000 give 30,000. With a step of
                            // 10,000,000, ceil(15,000,000 / 10,000,000) = 2 steps at 2,000 each
                            // add 4,000, for 34,000 before the floor and ceiling are applied.
                            feeAmount = feeRule.FixedAmount + (rPayAmount * feeRule.Percentage);

                            // ۵. منطق هزینه پله‌ای
                            if (feeRule.StepAmount > 0 && rPayAmount > feeRule.StepAmount)
                            {
                                var step = Math.Ceiling((rPayAmount - feeRule.StepAmount) / feeRule.StepAmount);
                                feeAmount += step * feeRule.StepFee;
                            }

                            // ۶. کنترل کف و سقف هزینه
                            if (feeRule.MinAmount > 0 && feeAmount < feeRule.MinAmount)
                                feeAmount = feeRule.MinAmount;

                            if (feeRule.MaxAmount > 0 && feeAmount > feeRule.MaxAmount)
                                feeAmount = feeRule.MaxAmount;

                            feeAmount = Math.Round(feeAmount, 0);
                        }
                    }

                    // A matched payment is updated in place, keeps its document code, and leaves
                    // the leftover list so it is not deleted. A missing transaction date keeps the
                    // stored one.
                    if (existingPay != null)
                    {
                        existingPay.Method = p.Type;
                        existingPay.TransactionTypeId = p.TransactionTypeId;
                        existingPay.Amount = rPayAmount;
                        existingPay.FeeAmount = feeAmount;
                        existingPay.SystemBankAccountId = p.BankAccountId;
                        existingPay.PersonId = personId;
                        existingPay.TrackingCode = p.TrackingCode;
                        existingPay.TerminalId = p.TerminalId;
                        existingPay.PosCardNumber = p.PosCardNumber;
                        existingPay.PosResponseCode = p.PosResponseCode;
                        existingPay.PosResponseDescription = p.PosResponseDescription;
                        existingPay.PosSerialId = p.PosSerialId;
                        existingPay.PosTransactionDate = p.PosTransactionDate;
                        existingPay.TransactionDate = p.TransactionDate ?? existingPay.TransactionDate;
                        existingPay.ChequeNumber = p.ChequeNumber;
                        existingPay.ChequeBankName = p.ChequeBankName;
                        existingPay.ChequeBranchName = p.ChequeBranchName;
                        existingPay.ChequeDueDate = p.ChequeDueDate;
                        existingPay.SettlementDate = p.SettlementDate;
                        existingPay.ChequeStatus = p.ChequeStatus;
                        existingPay.ChequeIssuerName = p.ChequeIssuerName;
                        userPayments.Remove(existingPay);
                    }
                    else
                    {
                        // A new payment takes the next receipt code and advances the shared
                        // receipt counter, which the system transactions also use.
                        invoice.Payments.Add(new FinancialTransaction
                        {
                            LocationId = invoice.LocationId,
                            DocumentCode = $"{prefixStrRec}{paymentCounterRec++.ToString($"D{financeCodeDigits}")}",
                            Direction = TransactionDirection.Receipt,
                            Method = p.Type,
                            TransactionTypeId = p.TransactionTypeId,
                            FeeAmount = feeAmount,
                            Amount = rPayAmount,
                            SystemBankAccountId = p.BankAccountId,
                            Status = p.Status,
                            TrackingCode = p.TrackingCode,
                            TerminalId = p.TerminalId,
                            PosCardNumber = p.PosCardNumber,
                            PosResponseCode = p.PosResponseCode,
                            PosResponseDescription = p.PosResponseDescription,
                            PosSerialId = p.PosSerialId,
                            PosTransactionDate = p.PosTransactionDate,
                            TransactionDate = p.TransactionDate ?? Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime,
                            PersonId = personId,
                            ChequeNumber = p.ChequeNumber,
                            ChequeBankName = p.ChequeBankName,
                            ChequeBranchName = p.ChequeBranchName,
                            ChequeDueDate = p.ChequeDueDate,
                            SettlementDate = p.SettlementDate,
                            ChequeStatus = p.ChequeStatus,
                            ChequeIssuerName = p.ChequeIssuerName
                        });
                    }

                    if (p.Type == PaymentMethod.Cash) newCash += rPayAmount;
                    if (p.Type == PaymentMethod.Pos) newPos += rPayAmount;
                }

                foreach (var pay in userPayments)
                {
                    if (pay.Status != PaymentStatus.Failed) 
                    {
                        if (pay.LegacyPardarId != null) _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = pay.LegacyPardarId.Value });
                        if (pay.LegacyPardarId2 != null) _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = pay.LegacyPardarId2.Value });
                        if (pay.LegacyPardarId3 != null) _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue { EntityType = "ParDar", LegacyId = pay.LegacyPardarId3.Value });
                        _dbContext.Set<FinancialTransaction>().Remove(pay);
                        invoice.Payments.Remove(pay);
                    }
                }

                // The worker account person is created if missing and saved, so its id exists
                // before it is used as the target of the worker transaction.
                var workerAccount = await _dbContext.Persons.FirstOrDefaultAsync(p => p.LegacyId == legacyCodes.WorkerAccount.Id);
                if (workerAccount == null)
                {
                    workerAccount = new Person
                    {
                        LegacyId = legacyCodes.WorkerAccount.Id,
                        FullName = legacyCodes.WorkerAccount.Title,
                        IsSyncedToLegacy = true
                    };
                    _dbContext.Persons.Add(workerAccount);
                    await _dbContext.SaveChangesAsync(cancellationToken); // تثبیت نهایی لایه حافظه در صورت ایجاد حساب جدید
                }
                    
                // The discount account person is created if missing, in the same way as the worker
                // account.
                var discountAccount = await _dbContext.Persons.FirstOrDefaultAsync(p => p.LegacyId == legacyCodes.DiscountAccount.Id);
                if (discountAccount == null)
                {
                    discountAccount = new Person
                    {
                        LegacyId = legacyCodes.DiscountAccount.Id,
                        FullName = legacyCodes.DiscountAccount.Title,
                        IsSyncedToLegacy = true
                    };
                    _dbContext.Persons.Add(discountAccount);
                    await _dbContext.SaveChangesAsync(cancellationToken); // تثبیت نهایی لایه حافظه در صورت ایجاد حساب جدید
                }

                // The title shows on the worker account transaction so that entry names the
                // customer.
                string accountTitle = invoice.Customer?.Person?.FullName ?? invoice.TemporaryCustomerName ?? "مشتری متفرقه";

                // ثبت، به‌روزرسانی یا حذف تراکنش سیستمی کارگری/تخفیف فاکتور
                void SyncSystemTransaction(string trackingCode, TransactionDirection direction, PaymentMethod method, decimal amount, int? targetPersonId, string description)
                {
                    // Entries are keyed by tracking code. A zero or negative amount, or a missing
                    // person, removes any existing entry. Otherwise an entry is created if needed
                    // and its direction, method, amount, person and text are overwritten.
                    var systemPay = systemPayments.FirstOrDefault(sp => sp.TrackingCode == trackingCode);

                    if (amount <= 0 || !targetPersonId.HasValue)
                    {
                        if (systemPay != null)
                        {
                            _dbContext.Set<FinancialTransaction>().Remove(systemPay);
                            invoice.Payments.Remove(systemPay);
                            systemPayments.Remove(systemPay);
                        }
                        return;
                    }

                    if (systemPay == null)
                    {
                        var isReceived = direction == TransactionDirection.Receipt;
                        // A receipt takes the next receipt code and a payment takes the next
                        // payment code, and each advances its own counter.
                        systemPay = new FinancialTransaction
                        {
                            LocationId = invoice.LocationId,
                            DocumentCode = isReceived
                                ? $"{prefixStrRec}{paymentCounterRec++.ToString($"D{financeCodeDigits}")}"
                                : $"{prefixStrPay}{paymentCounterPay++.ToString($"D{financeCodeDigits}")}",
                            TrackingCode = trackingCode,
                            Status = PaymentStatus.Success,
                            TransactionDate = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime
                        };
                        invoice.Payments.Add(systemPay);
                        systemPayments.Add(systemPay);
                    }

                    systemPay.Direction = direction;
                    systemPay.Method = method;
                    systemPay.Amount = amount;
                    systemPay.PersonId = targetPersonId;
                    systemPay.Description = description;
                    systemPay.IsSyncedToLegacy = false;
                }

                // For example, a worker fee of 20,000 on a known customer gives a 20,000 Payment
                // on the customer and a 20,000 Receipt on the worker account.
                SyncSystemTransaction("Invoice_Worker_Cust", TransactionDirection.Payment, PaymentMethod.Cash, invoice.WorkerFee, personId, $"بدهي کارگري فاکتور {invoice.InvoiceCode}");
                
                SyncSystemTransaction("Invoice_Worker_Acct", TransactionDirection.Receipt, PaymentMethod.Cash, invoice.WorkerFee, workerAccount.Id, $"بستانکاري کارگري فاکتور {invoice.InvoiceCode} - {accountTitle}");
                
                SyncSystemTransaction("Invoice_Discount_Cust", TransactionDirection.Receipt, PaymentMethod.Discount, invoice.Discount, personId, $"تخفیف فاکتور {invoice.InvoiceCode}");
                
                // With an amount of 0 this call only removes an account-side discount entry if one
                // exists. It never creates one.
                SyncSystemTransaction("Invoice_Discount_Acct", TransactionDirection.Payment, PaymentMethod.Discount, 0, null, "");

                invoice.CashAmount = newCash;
                invoice.PosAmount = newPos;
                // For example, a final amount of 780,000 with 500,000 paid leaves a credit of
                // 280,000.
                invoice.CreditAmount = invoice.FinalAmount - newTotalPaid;

                if (invoice.Status != SalesInvoiceStatus.Draft && invoice.Status != SalesInvoiceStatus.Saved)
                {
                    // An invoice with no live rows drops back to Saved. Its user payments are
                    // detached from it and marked unsynced, while the system entries stay.
                    if (!invoice.Items.Any(i => !i.IsDeleted))
                    {
                        invoice.Status = SalesInvoiceStatus.Saved;
                        foreach (var p in invoice.Payments.ToList())
                        {
                            if (string.IsNullOrEmpty(p.TrackingCode) || (!p.TrackingCode.StartsWith("Invoice_Worker_") && !p.TrackingCode.StartsWith("Invoice_Discount_")))
                            {
                                p.SalesInvoiceId = null;
                                p.IsSyncedToLegacy = false;
                            }
                        }
                    }
                    else
                    {
                        bool hasNegativeCount = invoice.Items.Any(i => !i.IsDeleted && i.Quantity <= 0);
                        bool hasZeroWeight = invoice.Items.Any(i => !i.IsDeleted && i.Weight <= 0);
                        bool hasZeroPrice = invoice.Items.Any(i => !i.IsDeleted && i.Price <= 0);

                        // The order matters. Debt adjustment and non-positive quantity both give
                        // NeedsReview ahead of the weight, price and payment rules, with the same
                        // credit thresholds of ±1 as for reassigned invoices.
                        if (hasDebtAdjustment) invoice.Status = SalesInvoiceStatus.NeedsReview;
                        else if (hasNegativeCount) invoice.Status = SalesInvoiceStatus.NeedsReview;
                        else if (hasZeroWeight) invoice.Status = SalesInvoiceStatus.NoWeight;
                        else if (hasZeroPrice) invoice.Status = SalesInvoiceStatus.NoPrice;
                        else if (invoice.CreditAmount < -1.0m) invoice.Status = SalesInvoiceStatus.Overpaid;
                        else if (invoice.CreditAmount <= 1.0m) invoice.Status = SalesInvoiceStatus.Settled;
                        else if (Math.Abs(invoice.CreditAmount - invoice.FinalAmount) < 1.0m) invoice.Status = SalesInvoiceStatus.Credit;
                        else invoice.Status = SalesInvoiceStatus.PartiallyPaid;

                        // The finalized time is set only once, on the first save that reaches a
                        // final status.
                        if (invoice.FinalizedAt == null) invoice.FinalizedAt = Quanobex.Shared.Kernel.Services.TrueAppTime.TehranTime;
                    }
                }

                invoice.IsSyncedToLegacy = false;

                // ==========================================
                // --- ۸. ثبت قطعی و کنترل همزمانی در DB ---
                // ==========================================
                try
                {
                    // Calibration runs after the save and before the commit, so its changes go
                    // into the same transaction.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    foreach (var cargoId in cargoIdsToLock)
                    {
                        await _cargoInventoryService.CalibrateCargoInventoryAsync(cargoId, cancellationToken);
                    }

                    // Notifications are sent only after the commit, so clients never refresh data
                    // that could still be rolled back.
                    await transaction.CommitAsync(cancellationToken);
                    _logger.LogInformation("تغییرات فاکتور {InvoiceId} در دیتابیس با موفقیت ثبت شد.", id);
                    
                    foreach (var modifiedInvoice in modifiedInvoices)
                    {
                        await _appNotificationService.SendToAllAsync("SystemEvent", new { Action = "InvoiceExternallyUpdated", Data = new { Id = modifiedInvoice.Id } });
                    }
                }
                catch (DbUpdateConcurrencyException)
                {
                    // A concurrency conflict on save is rolled back and turned into a message
                    // telling the user to recheck and resubmit.
                    await transaction.RollbackAsync(cancellationToken); 
                    throw new Exception("موجودی کالا توسط کاربر دیگری در همین لحظه تغییر کرده است. لطفاً فاکتور را مجدداً بررسی و ثبت نمایید.");
                }
                catch (Exception)
                {
                    // Any other failure is rolled back and rethrown as it is.
                    await transaction.RollbackAsync(cancellationToken); 
                    throw; 
                }

                // The inventory broadcast runs only after a successful commit, because failures
                // leave through the throws above.
                await _appNotificationService.SendToAllAsync("InventoryUpdated", "SalesInvoice");

                if (newCustomerCreated) await _appNotificationService.SendToAllAsync("LookupDataChanged", "Customers");

                // After the commit, the customer and its person are loaded onto the tracked
                // invoice when it has a customer id but no loaded customer.
                if (invoice.Status != SalesInvoiceStatus.Draft && invoice.Status != SalesInvoiceStatus.Saved && invoice.CustomerId.HasValue && invoice.Customer == null)
                {
                    invoice.Customer = await _dbContext.Customers.Include(c => c.Person).FirstOrDefaultAsync(c => c.Id == invoice.CustomerId.Value, cancellationToken);
                }
        }
        finally
        {
            // The slot is released on every path that entered the try, including the throws, so
            // the next call for the same invoice can proceed.
            invoiceLock.Release();
        }
    }
}
