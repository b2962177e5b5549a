using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Shared.Kernel.Constants;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class SalesInvoiceService : ISalesInvoiceService
    {
        /// <summary>
        /// Process-wide gate that lets only one invoice rebuild run at a time inside this process.
        /// It is static, so every service instance shares it. It does not coordinate across
        /// processes.
        /// </summary>
        private static readonly SemaphoreSlim _invoiceLock = new(1, 1);

        /// <summary>
        /// Returns one page of non-deleted invoices after applying the optional search, customer,
        /// date-range and status filters. The total count is taken before ordering and paging, so
        /// it covers every filtered row, not just the returned page.
        /// </summary>
        public async Task<PagedResultDto<SalesInvoiceListDto>> GetListAsync(SalesInvoiceFilterDto filter, CancellationToken ct = default)
        {
            var query = _dbContext.SalesInvoices
                .Include(x => x.RelatedSaleInvoice)
                .Include(x => x.Customer)
                .Include(x => x.FinancialTransactions)
                .Where(x => !x.IsDeleted);

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // Without parentheses, && binds tighter than ||. An invoice therefore matches
                // either on its customer title (when a customer exists) or on its invoice number
                // alone.
                query = query.Where(x =>
                    x.Customer != null && x.Customer.Title.Contains(filter.SearchTerm) ||
                    x.InvoiceNumber.Contains(filter.SearchTerm));
            }

            if (filter.CustomerId.HasValue)
                query = query.Where(x => x.CustomerId == filter.CustomerId.Value);

            if (filter.FromDate.HasValue)
                query = query.Where(x => x.InvoiceDate >= filter.FromDate.Value);

            if (filter.ToDate.HasValue)
                query = query.Where(x => x.InvoiceDate <= filter.ToDate.Value);

            if (filter.InvoiceStatus.HasValue)
                query = query.Where(x => x.InvoiceStatus == filter.InvoiceStatus.Value);

            var totalCount = await query.CountAsync(ct);

            // Any OrderByDir value other than "DESC", in any letter case, sorts ascending. This
            // includes null.
            var sortDescending = string.Equals(filter.OrderByDir, "DESC", StringComparison.OrdinalIgnoreCase);
            // Sort keys are compared case-insensitively. A null key, or one that matches none of
            // the named cases, falls to the Id branch.
            var orderBy = (filter.OrderBy ?? "Id").ToLowerInvariant();

            IQueryable<SalesInvoice> orderedQuery = orderBy switch
            {
                "date" => sortDescending ? query.OrderByDescending(x => x.InvoiceDate) : query.OrderBy(x => x.InvoiceDate),
                "invoicenumber" => sortDescending ? query.OrderByDescending(x => x.InvoiceNumber) : query.OrderBy(x => x.InvoiceNumber),
                "title" => sortDescending
                    ? query.OrderByDescending(x => x.Customer != null ? x.Customer.Title : string.Empty)
                    : query.OrderBy(x => x.Customer != null ? x.Customer.Title : string.Empty),
                _ => sortDescending ? query.OrderBy(x => x.Id) : query.OrderByDescending(x => x.Id)
            };

            // Page numbering starts at 1. Page 1 skips 0 rows, and page 3 with PageSize 20 skips
            // 40 rows. A Page of 0 or less produces a negative Skip.
            var items = await orderedQuery
                .Skip((filter.Page - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .Select(x => new SalesInvoiceListDto
                {
                    Id = x.Id,
                    InvoiceNumber = x.InvoiceNumber,
                    Date = x.InvoiceDate.ToString("yyyy/MM/dd"),
                    DocumentNumber = x.RelatedSaleInvoice != null ? x.RelatedSaleInvoice.InvoiceNumber : null,
                    Title = x.Customer != null ? x.Customer.Title : "مشتری نامشخص",
                    InvoiceStatus = x.InvoiceStatus.ToString(),
                    TotalAmount = x.TotalPayableAmount,
                    PaidAmount = x.FinancialTransactions
                        .Where(t => !t.IsDeleted && t.TransactionType == FinancialTransactionType.Receipt && t.IsConfirmed)
                        .Select(t => (decimal?)t.FinalAmount)
                        .Sum() ?? 0m,
                    CreateTime = x.CreateTime,
                    CreateDate = x.InvoiceDate.ToString("yyyy/MM/dd")
                })
                .ToListAsync(ct);

            return new PagedResultDto<SalesInvoiceListDto>
            {
                Data = items,
                Page = filter.Page,
                PageSize = filter.PageSize,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// Builds a single-page print list of customer prices and records the order of its rows
        /// under a short code, so the same list can be reprinted later in that order.
        /// </summary>
        public async Task<CustomerPricingPrintResultDto> PrepareCustomerPricingPrintAsync(CustomerPricingFilterDto filter, CancellationToken ct = default)
        {
            var cargoReceptionSettings = await _settingsService.GetCargoReceptionSettingsAsync(ct);
            // A setting of zero or less means there is no configured limit, so 500 rows is used
            // instead.
            var maxRows = cargoReceptionSettings.MaxPricingPrintRows > 0
                ? cargoReceptionSettings.MaxPricingPrintRows
                : 500;

            // The caller's filter object is overwritten here. After this call it keeps Page 1 and
            // the enlarged PageSize.
            filter.Page = 1;
            // One row more than the limit is requested, so the whole allowed set fits on page 1.
            // For example, with a limit of 500 the request asks for 501 rows.
            filter.PageSize = maxRows + 1;

            var result = await GetCustomerPricingListAsync(filter, ct);
            // The limit is checked against the total count, not against the number of rows
            // returned. Any filter matching more than maxRows rows throws, even though page 1 was
            // fetched.
            if (result.TotalCount > maxRows)
                throw new Exception($"تعداد رکوردها ({result.TotalCount}) بیش از حد مجاز ({maxRows} ردیف) است. " +
                    $"لطفاً نتایج را محدودتر کنید.");

            var orderedIds = result.Data.Select(x => x.Uid).ToList();
            // When there are no rows, no print session is stored and the returned code is empty.
            if (!orderedIds.Any())
                return new CustomerPricingPrintResultDto
                {
                    PrintSessionCode = "",
                    Items = new List<CustomerPricingItemDto>()
                };

            // تولید کد کوتاه ۴ رقمی منحصربه‌فرد
            var random = new Random();
            string shortCode;
            // Random.Next excludes its upper bound, so codes range from 1000 to 9998. The loop
            // retries until no SalePricing session already uses the code. Codes are unique only
            // within that entity type.
            do { shortCode = random.Next(1000, 9999).ToString(); }
            // The existence check and the later insert are separate steps. Two concurrent calls
            // can therefore draw the same code between them.
            while (await _dbContext.PrintSessions
                .AnyAsync(x => x.ShortCode == shortCode && x.EntityType == "SalePricing", ct));

            var session = new PrintSession
            {
                ShortCode = shortCode,
                EntityType = "SalePricing",
                OrderedIdsJson = System.Text.Json.JsonSerializer.Serialize(orderedIds)
            };
            _dbContext.PrintSessions.Add(session);
            await _dbContext.SaveChangesAsync(ct);

            return new CustomerPricingPrintResultDto
            {
                PrintSessionCode = shortCode,
                Items = result.Data.ToList()
            };
        }

        /// <summary>
        /// Rebuilds an invoice. When id is positive, the existing invoice is soft-deleted first and
        /// a new one is created. Items, receipts, charges, commission and an optional remittance
        /// are added in the same transaction, and all of it rolls back if anything throws.
        /// </summary>
        public async Task CreateAsync(CreateUpdateSalesInvoiceDto input, int id, CancellationToken cancellationToken = default)
        {
            // The lock is taken before the transaction starts and released in finally. Every path
            // that passes this line must reach the Release.
            await _invoiceLock.WaitAsync(cancellationToken);
            // The transaction is declared outside the try so that finally can dispose it.
            // Disposing without a commit rolls back every SaveChanges made earlier in this method.
            IDbContextTransaction? transaction = null;
            try
            {
                transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
                var systemSettings = await _settingsService.GetSystemSettingsAsync(cancellationToken);
                var legacyCodes = await _settingsService.GetLegacyCodesAsync(cancellationToken);
                var salesInvoiceSettings = await _settingsService.GetSalesInvoiceSettingsAsync(cancellationToken);
                var financeSettings = await _settingsService.GetFinanceSettingsAsync(cancellationToken);
                var taxRate = systemSettings.DefaultTaxRate;
                // A non-blank system tax note takes precedence over the sales invoice default
                // reason.
                var taxReason = !string.IsNullOrWhiteSpace(systemSettings.DefaultTaxNote)
                    ? systemSettings.DefaultTaxNote!
                    : salesInvoiceSettings.DefaultTaxReason;
                // Every cargo item referenced by any invoice line is collected here, with no
                // filter on deleted lines. This runs before the old invoice's lines are marked
                // deleted, so a cargo item from the invoice being rebuilt is still in the set.
                var reservedCargoItemIds = await _dbContext.SalesInvoiceItems
                    .Where(x => x.CargoItemId.HasValue)
                    .Select(x => x.CargoItemId!.Value)
                    .ToListAsync(cancellationToken);
                var reservedCargoItemIdSet = reservedCargoItemIds.ToHashSet();
                // This set is filled but never read later in this method.
                var touchedInvoices = new HashSet<SalesInvoice>();

                // An id of 0 or less, or an id with no matching invoice, skips the soft delete and
                // just creates a new invoice.
                if (id > 0)
                {
                    var oldInvoice = await _dbContext.SalesInvoices
                        .Include(x => x.RelatedSaleInvoice)
                        .Include(x => x.SalesInvoiceItems)
                        .Include(x => x.FinancialTransactions)
                        .AsSplitQuery()
                        .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

                    if (oldInvoice != null)
                    {
                        // Check if any payments are NOT from the old legacy system
                        var hasNewPayments = oldInvoice.FinancialTransactions.Any(t => !t.IsDeleted && t.LegacySystemCode != legacyCodes.OldSystem);
                        // An invoice can be rebuilt only when every live transaction carries the
                        // old-system legacy code. Any other live payment blocks the rebuild.
                        if (hasNewPayments)
                        {
                            throw new InvalidOperationException("امکان ویرایش این فاکتور وجود ندارد زیرا حاوی پرداخت‌های جدید است.");
                        }

                        // Delete old payments (FinancialTransactions)
                        foreach (var ft in oldInvoice.FinancialTransactions.Where(t => !t.IsDeleted))
                        {
                            // Old payments and items are soft-deleted, not removed, so their rows
                            // remain in the database.
                            ft.IsDeleted = true;
                            ft.IsEditing = false;
                            ft.EditExpiryDate = null;
                        }

                        // Delete old items
                        foreach (var item in oldInvoice.SalesInvoiceItems.Where(x => !x.IsDeleted))
                        {
                            item.IsDeleted = true;
                        }

                        // The link to the related invoice is cleared before the old invoice is
                        // marked deleted, so the deleted row no longer points to another invoice.
                        oldInvoice.RelatedSaleInvoice = null;

                        oldInvoice.IsDeleted = true;
                        oldInvoice.IsEditing = false;
                        oldInvoice.EditExpiryDate = null;
                        touchedInvoices.Add(oldInvoice);
                        // This save runs inside the transaction. The deletion only becomes
                        // permanent at the final commit.
                        await _dbContext.SaveChangesAsync(cancellationToken);
                    }
                }

                Person? person = null;
                // A PersonId of 0 or less skips the lookup, leaves person null, and still stores
                // that value as CustomerId.
                if (input.PersonId > 0)
                {
                    person = await _dbContext.Persons.FirstOrDefaultAsync(x => x.Id == input.PersonId, cancellationToken);
                    if (person == null)
                        throw new InvalidOperationException("طرف حساب یافت نشد.");
                }

                var invoice = new SalesInvoice
                {
                    DocumentDate = input.DocumentDate,
                    AutoRemittanceDate = input.AutoRemittanceDate,
                    CustomerId = input.PersonId,
                    DocumentDescription = input.DocumentDescription ?? "",
                    SalesInvoiceReason = input.SalesInvoiceReason ?? "",
                    ItemsDiscountAmount = input.ItemsDiscountAmount ?? 0,
                    SalesOrVoucher = (int)FinancialType.FinancialVoucher,
                    Priority = input.Priority ?? (int)OrderPriority.Normal,
                    InvoiceTypeEnum = input.InvoiceType.HasValue ? (SalesInvoiceType)input.InvoiceType : SalesInvoiceType.Unofficial,
                    DocumentNatureEnum = input.DocumentNature.HasValue ? (DocumentNature)input.DocumentNature : DocumentNature.Sales,
                    FinancialYear = await _dbContext.FinancialYears
                        .Where(fy => fy.StartDate <= input.DocumentDate.Date && fy.EndDate >= input.DocumentDate.Date && !fy.IsDeleted)
                        .Select(fy => (int?)fy.Id)
                        .FirstOrDefaultAsync(cancellationToken) ?? 0,
                    CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                    CreateTime = DateTime.Now,
                    Enabled = true,
                    IsDeleted = false,
                    SalesInvoiceItems = new List<SalesInvoiceItem>(),
                    FinancialTransactions = new List<FinancialTransaction>()
                };

                decimal itemsTotalAmount = 0;
                decimal itemsTotalTax = 0;
                decimal itemsGrandTotal = 0;

                // Each input line becomes one invoice item. Lines with a cargo item must pass four
                // checks: the cargo item exists, it is not already invoiced, it has a declaration,
                // and its declaration has only one live item.
                foreach (var item in input.Items)
                {
                    CargoItem? cargoItem = null;
                    if (item.CargoItemId.HasValue)
                    {
                        // The declaration's items are loaded with the cargo item so the single-row
                        // check below can count them without another query.
                        cargoItem = await _dbContext.CargoItems
                            .Include(x => x.CargoDeclaration)
                                .ThenInclude(x => x!.CargoItems)
                            .FirstOrDefaultAsync(x => x.Id == item.CargoItemId.Value && !x.IsDeleted, cancellationToken);

                        if (cargoItem == null)
                            throw new InvalidOperationException($"آیتم بار برای ثبت فاکتور بازسازی‌شده یافت نشد. (CargoItemId = {item.CargoItemId.Value})");

                        // Any cargo item found in the set above is rejected. That includes a cargo
                        // item used by the invoice being rebuilt.
                        if (reservedCargoItemIdSet.Contains(cargoItem.Id))
                            throw new InvalidOperationException($"این آیتم قبلاً به فاکتور دیگری متصل شده و امکان خارج‌سازی ندارد. (Id = {cargoItem.Id})");

                        if (cargoItem.CargoDeclarationId <= 0)
                            throw new InvalidOperationException($"آیتم بار هیچ اظهارنامه‌ای ندارد و قابل فاکتور شدن نیست. (ItemId = {cargoItem.Id})");

                        // A missing declaration counts as zero items and passes this check.
                        var declarationItemCount = cargoItem.CargoDeclaration?.CargoItems.Count(x => !x.IsDeleted) ?? 0;
                        if (declarationItemCount > 1)
                            throw new InvalidOperationException($"آیتم‌های چندردیفی نمی‌توانند وارد جریان فاکتورسازی شوند. (ItemId = {cargoItem.Id})");
                    }

                    // Settings are read again on every pass of the loop, once per line.
                    var cargoReceptionSettings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
                    // Price falls back from the input price, to the cargo item's sales price, to
                    // 0.
                    var unitPrice = item.UnitPrice ?? cargoItem?.SalesPrice ?? 0;
                    // When FirstQuantity is null, the carton count is used instead, truncated to
                    // an integer. For example, 3.7 cartons gives a quantity of 3.
                    var quantity = item.FirstQuantity ?? (int)(item.Cartons ?? 0);
                    var cargoUnitLabel = !string.IsNullOrWhiteSpace(cargoReceptionSettings.DefaultCargoUnit)
                        ? cargoReceptionSettings.DefaultCargoUnit
                        : InvoiceDefaults.DefaultCargoUnit;

                    var lineAmount = quantity * unitPrice;
                    // Line tax applies only when VAT mode is Y. For example, 10 units at 1,250 is
                    // 12,500, and at a 9% rate that gives 1,125 tax.
                    var lineTax = input.VatApplicable == VatApplicableMode.Y ? (lineAmount * taxRate / 100m) : 0;

                    // A line with no cargo item is stored with CargoItemId 0. The status and
                    // commission steps below treat 0 as having no cargo item.
                    var invoiceItem = new SalesInvoiceItem
                    {
                        CargoItemId = cargoItem?.Id ?? 0,
                        DocumentDate = input.DocumentDate,
                        FirstQuantity = quantity,
                        SecondQuantity = item.SecondQuantity ?? 0,
                        Cartons = item.Cartons ?? 0,
                        UnitPrice = unitPrice,
                        ItemsDiscountAmount = item.ItemsDiscountAmount ?? 0,
                        ItemTotalAmount = lineAmount,
                        SaleType = (int)SaleOrReturnType.Sale,
                        Unit = cargoUnitLabel,
                        ItemVatApplicable = input.VatApplicable == VatApplicableMode.Y ? 1 : 0,
                        CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        ItemTaxAmount = (int)lineTax,
                        CreateBy = "API",
                        Enabled = true,
                        IsDeleted = false
                    };
                    invoice.SalesInvoiceItems.Add(invoiceItem);

                    if (cargoItem != null)
                    {
                        // The distributed quantity grows by the quantity of every line that points
                        // to this cargo item, so two lines for one cargo item add twice.
                        cargoItem.DistributedQuantity += (int)quantity;
                    }

                    itemsTotalAmount += lineAmount;
                    itemsTotalTax += (int)lineTax;
                    // The grand total already includes the truncated tax of each line.
                    itemsGrandTotal += (lineAmount + (int)lineTax);
                }

                invoice.ItemsTotalAmount = itemsTotalAmount;
                invoice.ItemsTotalTaxAmount = itemsTotalTax;
                // The added value or assessment amount is folded into the items grand total.
                // Commission is therefore calculated on a base that includes it.
                invoice.ItemsGrandTotalAmount = itemsGrandTotal + (input.AddedValueOrAssessmentAmount ?? 0);

                // Recalculate item distribution statuses
                if (invoice.SalesInvoiceItems.Any())
                {
                    // Lines without a cargo item are left out, so only real cargo items have their
                    // status recalculated.
                    var itemIds = invoice.SalesInvoiceItems.Where(x => x.CargoItemId != 0).Select(x => x.CargoItemId).ToList();
                    // These cargo items are already tracked from the loop above. EF Core returns
                    // the same tracked instances, which carry the increased distributed quantity.
                    var freshItems = await _dbContext.CargoItems
                        .Where(x => itemIds.Contains(x.Id))
                        .Include(x => x.CargoItemDeclarations)
                        .ToListAsync(cancellationToken);

                    foreach (var ci in freshItems)
                    {
                        var declarations = ci.CargoItemDeclarations.ToList();

                        // A cargo quantity of zero or less counts as completed, and its
                        // declarations are left untouched.
                        if (ci.CargoQuantity <= 0)
                        {
                            ci.CarogoDistributionStatusEnum = DistributionStatus.Completed;
                            continue;
                        }

                        if (ci.DistributedQuantity >= ci.CargoQuantity)
                        {
                            ci.CarogoDistributionStatusEnum = DistributionStatus.Completed;
                            foreach (var decl in declarations)
                            {
                                decl.DeclarationDistributionStatus = DistributionStatus.Completed;
                            }
                        }
                        else if (ci.DistributedQuantity > 0)
                        {
                            ci.CarogoDistributionStatusEnum = DistributionStatus.PartiallyDistributed;
                            foreach (var decl in declarations)
                            {
                                var declDist = decl.DeclarationItemDistributedQuantity;
                                var declQty = decl.DeclarationItemQuantity;
                                // A declaration is completed only when its quantity is positive
                                // and fully distributed. A zero quantity with nothing distributed
                                // stays pending.
                                if (declDist >= declQty && declQty > 0)
                                    decl.DeclarationDistributionStatus = DistributionStatus.Completed;
                                else if (declDist > 0)
                                    decl.DeclarationDistributionStatus = DistributionStatus.PartiallyDistributed;
                                else
                                    decl.DeclarationDistributionStatus = DistributionStatus.Pending;
                            }
                        }
                    }
                }

                // Tax is added here on top of ItemsGrandTotalAmount, which already contains it.
                // Shipping and handling are added only when the shipper is the payer, and a null
                // payer counts as the shipper.
                invoice.TotalPayableAmount = invoice.ItemsGrandTotalAmount + itemsTotalTax +
                    (input.InvoiceFeeAmount ?? 0) +
                    ((input.ShippingCostPayer ?? CashAssetPartyType.Shipper) == CashAssetPartyType.Shipper ? (input.ShippingCostAmount ?? 0) : 0) +
                    ((input.HandlingFeePayer ?? CashAssetPartyType.Shipper) == CashAssetPartyType.Shipper ? (input.HandlingFeeTaxAmount ?? 0) : 0);

                // Commission is based only on the first line's cargo file.
                var firstItem = invoice.SalesInvoiceItems.FirstOrDefault();
                decimal totalCommissionDue = 0;

                if (firstItem != null)
                {
                    // A first line with no cargo item, or one whose cargo item has no declaration,
                    // gives a file id of 0, and no commission is charged.
                    var fileId = await _dbContext.CargoItems
                        .Where(x => x.Id == firstItem.CargoItemId)
                        .Select(x => x.CargoDeclaration!.FileId)
                        .FirstOrDefaultAsync(cancellationToken);

                    if (fileId != 0)
                    {
                        var channelPercents = await _dbContext.FileChannels
                            .AsNoTracking()
                            .Where(fc => fc.FileId == fileId && !fc.IsDeleted && fc.ChannelPercent > 0)
                            .Select(fc => fc.ChannelPercent)
                            .ToListAsync(cancellationToken);

                        if (channelPercents.Any())
                        {
                            // Each channel percent is rounded to a whole amount before the results
                            // are summed. decimal.Round uses banker's rounding. For example, 2.5%
                            // of 12,345 is 308.625, which rounds to 309. Two channels at 2.5% give
                            // 618.
                            totalCommissionDue = channelPercents
                                .Select(p => decimal.Round(invoice.ItemsGrandTotalAmount * p / 100, 0))
                                .Sum();
                        }
                    }
                }

                invoice.TotalWorkLeadCommissionAmount = totalCommissionDue;

                // The invoice is saved here so it receives its database Id, which the transactions
                // below reference.
                _dbContext.SalesInvoices.Add(invoice);
                await _dbContext.SaveChangesAsync(cancellationToken);

                // --- S888 Payments (FinancialTransaction with IsConfirmed = false) ---
                decimal totalS888Paid = 0;
                if (input.Payments != null && input.Payments.Any())
                {
                    foreach (var pay in input.Payments)
                    {
                        // Payments of zero or a negative amount are skipped without any error.
                        if (pay.Amount <= 0) continue;

                        var financialTx = new FinancialTransaction
                        {
                            CashAssetBankId = pay.CashAssetBankId,
                            BankTransactionTypeEnum = pay.TransactionType ?? CashMovementDirection.In,
                            CardNumber = pay.CardNumber,
                            CheckNumber = pay.ChequeNumber,
                            CheckSerial = pay.ChequeSeries,
                            DueDate = null,
                            CheckStateEnum = default, // None
                            TransferDate = null,
                            TransferReferenceCode = pay.TransactionReferenceCode,
                            ExchangeAmount = 0,
                            ExchangeTotalAmount = pay.Amount,
                            FinalAmount = pay.Amount,
                            IsConfirmed = false,
                            TransactionDate = input.DocumentDate,
                            DocumentDate = input.DocumentDate,
                            SalesInvoiceId = invoice.Id,
                            TransactionTypeEnum = FinancialTransactionType.Receipt,
                            ReceiverCashAssetId = pay.ReceiverCashAssetId,
                            CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                            CreateTime = DateTime.Now,
                            CreateBy = "API",
                            Enabled = true,
                            IsDeleted = false
                        };
                        _dbContext.FinancialTransactions.Add(financialTx);
                        // The running total of receipts is accumulated but never read later in
                        // this method.
                        totalS888Paid += pay.Amount;
                    }
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }

                // The call is written as the static Enumerable.Any on purpose, so it works for any
                // enumerable input type.
                if (input.BuyerSettlementData != null && System.Linq.Enumerable.Any(input.BuyerSettlementData))
                {
                    foreach (var settlement in input.BuyerSettlementData)
                    {
                        // Settlement rows with an amount of zero or less are skipped.
                        if (settlement.Batages <= 0)
                            continue;

                        var buyerReceipt = new FinancialTransaction
                        {
                            CashAssetBankId = settlement.AssetOrBankId,
                            BankTransactionTypeEnum = CashMovementDirection.In,
                            ExchangeAmount = 0,
                            ExchangeTotalAmount = settlement.Batages,
                            FinalAmount = settlement.Batages,
                            IsConfirmed = false,
                            TransactionDate = input.DocumentDate,
                            DocumentDate = input.DocumentDate,
                            SalesInvoiceId = invoice.Id,
                            TransactionTypeEnum = FinancialTransactionType.Receipt,
                            ReceiverCashAssetId = systemSettings.BrokerDefaultCashAssetId,
                            CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                            CreateTime = DateTime.Now,
                            CreateBy = "API"
                        };

                        _dbContext.FinancialTransactions.Add(buyerReceipt);
                        totalS888Paid += settlement.Batages;
                    }

                    await _dbContext.SaveChangesAsync(cancellationToken);
                }

                // --- Create Automated Remittance (RemittanceRequest) ---
                if (input.AutoRemittanceDate.HasValue && input.AutoRemittanceDate.Value.Date > DateTime.Now.Date)
                {
                    var remittanceReq = new Quanobex.Trading.Core.Entities.RemittanceRequest
                    {
                        SalesInvoiceId = invoice.Id,
                        ScheduledDate = input.AutoRemittanceDate.Value,
                        Status = 0, // Pending
                        ColleagueId = input.SellerId,
                        CreateDate = DateTime.Now.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        CreateBy = "API",
                        IsDeleted = false,
                        Enabled = true
                    };
                    _dbContext.RemittanceRequests.Add(remittanceReq);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }

                // --- S911 (Debtor) Transactions for shipping, handling, invoice fee ---
                await _dbContext.Entry(invoice)
                    .Collection(x => x.FinancialTransactions)
                    .LoadAsync(cancellationToken);

                bool shippingCostExists = string.Equals(InvoiceDefaults.ShippingCostExistence, "Y", StringComparison.OrdinalIgnoreCase);
                bool shippingPaymentMoment = string.Equals(InvoiceDefaults.ShippingCostPaymentMoment, "S", StringComparison.OrdinalIgnoreCase);
                bool handlingFeeExists = string.Equals(InvoiceDefaults.HandlingFeeExistence, "Y", StringComparison.OrdinalIgnoreCase);
                bool invoiceFeeExists = string.Equals(InvoiceDefaults.InvoiceFeeExistence, "Y", StringComparison.OrdinalIgnoreCase);
                // When the invoice-fee flag is off and the fee is zero or less, the flag is forced
                // on. The fee block below still needs a positive amount before it adds anything.
                if (!invoiceFeeExists && (input.InvoiceFeeAmount ?? 0m) <= 0)
                {
                    invoiceFeeExists = true;
                }
                bool vatExists = string.Equals(InvoiceDefaults.VatExistence, "Y", StringComparison.OrdinalIgnoreCase);

                int fileIdForBankRules = 0;
                int customsClearanceTypeForBankRules = 0;
                int originCountryForBankRules = 0;
                int awbForBankRules = 0;
                // A null MAWB number becomes an empty string. The query below runs even in that
                // case, and its result is used only when the number is not blank.
                var normalizedMawb = input.MAWBNo?.Trim() ?? string.Empty;
                var latestFileIdByMawb = await _dbContext.CargoFiles
                    .Where(x => !x.IsDeleted && x.Mawbno == normalizedMawb)
                    .OrderByDescending(x => x.Id)
                    .Select(x => (int?)x.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                if (!string.IsNullOrWhiteSpace(normalizedMawb))
                {
                    if (latestFileIdByMawb.HasValue)
                    {
                        var manifestData = await _dbContext.CargoFiles
                            .AsNoTracking()
                            .Where(x => x.Id == latestFileIdByMawb.Value)
                            .Select(x => new { x.CustomsClearanceTypeEnum, x.CustomsClearanceTypeId, x.IdcountryOrigine, x.Awbno })
                            .FirstOrDefaultAsync(cancellationToken);

                        if (manifestData != null)
                        {
                            fileIdForBankRules = latestFileIdByMawb.Value;
                            // A non-zero clearance-type enum takes precedence. Otherwise the
                            // stored type id is used, and null becomes 0.
                            customsClearanceTypeForBankRules = manifestData.CustomsClearanceTypeEnum != 0 ? (int)manifestData.CustomsClearanceTypeEnum : (manifestData.CustomsClearanceTypeId ?? 0);
                            originCountryForBankRules = manifestData.IdcountryOrigine;
                            awbForBankRules = manifestData.Awbno;
                        }
                    }
                }
                else
                {
                    // With no MAWB number, the file is found through the declaration of any
                    // invoiced cargo item. No AWB number is set on this path.
                    var firstDeclItem = await _dbContext.CargoDeclarations
                        .AsNoTracking()
                        .Include(x => x.IdfileNavigation)
                        .Where(x => !x.IsDeleted && x.CargoItems.Any(ci => invoice.SalesInvoiceItems.Select(s => s.CargoItemId).Contains(ci.Id)))
                        .Select(x => new 
                        {
                            x.FileId,
                            x.IdfileNavigation!.CustomsClearanceTypeEnum,
                            x.IdfileNavigation.CustomsClearanceTypeId,
                            x.IdfileNavigation.IdcountryOrigine,
                            x.IdfileNavigation.Awbno
                        })
                        .FirstOrDefaultAsync(cancellationToken);

                    if (firstDeclItem != null)
                    {
                        fileIdForBankRules = firstDeclItem.FileId;
                        customsClearanceTypeForBankRules = firstDeclItem.CustomsClearanceTypeEnum != 0 ? (int)firstDeclItem.CustomsClearanceTypeEnum : (firstDeclItem.CustomsClearanceTypeId ?? 0);
                        originCountryForBankRules = firstDeclItem.IdcountryOrigine;
                    }
                }

                // The fee rules return a payment list that replaces the caller's list on the input
                // object. The receipts were already saved above from the original list.
                input.Payments = await ApplyBankTransactionFeeRulesAsync(
                    input.Payments,
                    fileIdForBankRules,
                    customsClearanceTypeForBankRules,
                    originCountryForBankRules,
                    awbForBankRules,
                    cancellationToken);

                // This total is computed but never read later in this method.
                var totalS888Amount = input.Payments?.Sum(y => (decimal?)y.Amount) ?? 0m;

        // Create Debtor Transactions for charges
                if (shippingCostExists && shippingPaymentMoment && (input.ShippingCostAmount ?? 0) > 0)
                {
                    var s911Ship = new FinancialTransaction
                    {
                        TransactionTypeEnum = FinancialTransactionType.PersonPayment,
                        BankTransactionTypeEnum = CashMovementDirection.Discount,
                        TransactionDate = input.DocumentDate,
                        DocumentDate = input.DocumentDate,
                        ExchangeTotalAmount = input.ShippingCostAmount ?? 0m,
                        ExchangeAmount = 0m,
                        FinalAmount = input.ShippingCostAmount ?? 0m,
                        IsConfirmed = false,
                        Description = "کرایه حمل",
                        BankDescription = "کرایه حمل",
                        CashAssetBankId = null,
                        ReceiverCashAssetId = null,
                        AreaCostLevel = 2,
                        CostLevelId = _dbContext.CashAssetBanks
                            .Where(x => x.Ctype == 6 && !x.IsDeleted)
                            .Select(x => x.Id)
                            .FirstOrDefault(),
                        PersonId = input.PersonId,
                        SalesInvoiceId = invoice.Id,
                        CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        CreateBy = "API",
                        Enabled = true,
                        IsDeleted = false
                    };
                    _dbContext.FinancialTransactions.Add(s911Ship);
                }

                if (handlingFeeExists && (input.HandlingFeePayer ?? CashAssetPartyType.Shipper) == CashAssetPartyType.Shipper && (input.HandlingFeeTaxAmount ?? 0) > 0)
                {
                    var s911Hand = new FinancialTransaction
                    {
                        TransactionTypeEnum = FinancialTransactionType.PersonPayment,
                        BankTransactionTypeEnum = CashMovementDirection.Discount,
                        TransactionDate = input.DocumentDate,
                        DocumentDate = input.DocumentDate,
                        ExchangeTotalAmount = input.HandlingFeeTaxAmount ?? 0m,
                        ExchangeAmount = 0m,
                        FinalAmount = input.HandlingFeeTaxAmount ?? 0m,
                        IsConfirmed = false,
                        Description = "حق الزحمه",
                        BankDescription = "حق الزحمه",
                        CashAssetBankId = null,
                        ReceiverCashAssetId = null,
                        AreaCostLevel = 2,
                        CostLevelId = _dbContext.CashAssetBanks
                            .Where(x => x.Ctype == 6 && !x.IsDeleted)
                            .Select(x => x.Id)
                            .FirstOrDefault(),
                        PersonId = input.PersonId,
                        SalesInvoiceId = invoice.Id,
                        CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        CreateBy = "API",
                        Enabled = true,
                        IsDeleted = false
                    };
                    _dbContext.FinancialTransactions.Add(s911Hand);
                }

                await _dbContext.SaveChangesAsync(cancellationToken);

                // A positive commission posts two entries with the same amount: a person-payment
                // debit against type-6 cost level and an expense against type-4 cost level.
                if (totalCommissionDue > 0)
                {
                    var s911Comm = new FinancialTransaction
                    {
                        TransactionTypeEnum = FinancialTransactionType.PersonPayment,
                        BankTransactionTypeEnum = CashMovementDirection.Discount,
                        TransactionDate = input.DocumentDate,
                        DocumentDate = input.DocumentDate,
                        ExchangeTotalAmount = totalCommissionDue,
                        ExchangeAmount = 0m,
                        FinalAmount = totalCommissionDue,
                        IsConfirmed = false,
                        Description = "حق کمیسیون",
                        BankDescription = "حق کمیسیون",
                        CashAssetBankId = null,
                        ReceiverCashAssetId = null,
                        AreaCostLevel = 2,
                        CostLevelId = _dbContext.CashAssetBanks
                            .Where(x => x.Ctype == 6 && !x.IsDeleted)
                            .Select(x => x.Id)
                            .FirstOrDefault(),
                        PersonId = input.PersonId,
                        SalesInvoiceId = invoice.Id,
                        CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        CreateBy = "API",
                        Enabled = true,
                        IsDeleted = false
                    };
                    _dbContext.FinancialTransactions.Add(s911Comm);

                    var s922Comm = new FinancialTransaction
                    {
                        TransactionTypeEnum = FinancialTransactionType.Expense,
                        BankTransactionTypeEnum = CashMovementDirection.Discount,
                        TransactionDate = input.DocumentDate,
                        DocumentDate = input.DocumentDate,
                        ExchangeTotalAmount = totalCommissionDue,
                        ExchangeAmount = 0m,
                        FinalAmount = totalCommissionDue,
                        IsConfirmed = false,
                        Description =  "حق کمیسیون",
                        BankDescription = $"حق کمیسیون {person?.Title ?? "طرف حساب"}",
                        CashAssetBankId = null,
                        ReceiverCashAssetId = null,
                        AreaCostLevel = 2,
                        CostLevelId = _dbContext.CashAssetBanks
                            .Where(x => x.Ctype == 4 && !x.IsDeleted) // CostCenter type
                            .Select(x => x.Id)
                            .FirstOrDefault(),
                        PersonId = input.PersonId,
                        SalesInvoiceId = invoice.Id,
                        CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        CreateBy = "API",
                        Enabled = true,
                        IsDeleted = false
                    };
                    _dbContext.FinancialTransactions.Add(s922Comm);
                }

                // The invoice-fee transaction is not given IsDeleted, so it keeps its default
                // value.
                if (invoiceFeeExists && (input.InvoiceFeeAmount ?? 0) > 0)
                {
                    var s911Fee = new FinancialTransaction
                    {
                        TransactionTypeEnum = FinancialTransactionType.PersonPayment,
                        BankTransactionTypeEnum = CashMovementDirection.Discount,
                        TransactionDate = input.DocumentDate,
                        DocumentDate = input.DocumentDate,
                        ExchangeTotalAmount = input.InvoiceFeeAmount ?? 0m,
                        ExchangeAmount = 0m,
                        FinalAmount = input.InvoiceFeeAmount ?? 0m,
                        IsConfirmed = false,
                        Description = "هزینه صدور فاکتور",
                        BankDescription = "هزینه صدور فاکتور",
                        CashAssetBankId = null,
                        ReceiverCashAssetId = null,
                        AreaCostLevel = 2,
                        CostLevelId = _dbContext.CashAssetBanks
                            .Where(x => x.Ctype == 6 && !x.IsDeleted)
                            .Select(x => x.Id)
                            .FirstOrDefault(),
                        PersonId = input.PersonId,
                        SalesInvoiceId = invoice.Id,
                        CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                        CreateTime = DateTime.Now,
                        CreateBy = "API",
                        Enabled = true
                    };
                    _dbContext.FinancialTransactions.Add(s911Fee);
                }

                // The same type-6 lookup as above, used here to find an existing zero handling
                // entry.
                var tollCostCenterId = _dbContext.CashAssetBanks
                    .Where(x => x.Ctype == 6 && !x.IsDeleted)
                    .Select(x => x.Id)
                    .FirstOrDefault();

                // When handling fees are off, the invoice keeps exactly one zero-amount handling
                // entry. An existing one is reset and reused, and one is created only if none is
                // found.
                if (!handlingFeeExists)
                {
                    invoice.HandlingFeeTaxAmount = 0;

                    // This search covers only transactions in the loaded collection. The debits
                    // added above may or may not be visible here, depending on how EF Core fixes
                    // up the navigation.
                    var handlingCost = invoice.FinancialTransactions
                        .FirstOrDefault(x => !x.IsDeleted &&
                            x.TransactionTypeEnum == FinancialTransactionType.PersonPayment &&
                            x.BankTransactionTypeEnum == CashMovementDirection.Discount &&
                            x.CostLevelId != null &&
                            x.CostLevelId == tollCostCenterId);

                    // A tollCostCenterId of 0 can match an entry whose cost level is 0.
                    if (handlingCost == null)
                    {
                        handlingCost = new FinancialTransaction
                        {
                            TransactionTypeEnum = FinancialTransactionType.PersonPayment,
                            BankTransactionTypeEnum = CashMovementDirection.Discount,
                            TransactionDate = input.DocumentDate,
                            DocumentDate = input.DocumentDate,
                            ExchangeTotalAmount = 0m,
                            ExchangeAmount = 0m,
                            FinalAmount = 0m,
                            IsConfirmed = false,
                            Description = "حق الزحمه",
                            BankDescription = "حق الزحمه",
                            CashAssetBankId = null,
                            ReceiverCashAssetId = null,
                            AreaCostLevel = 2,
                            CostLevelId = tollCostCenterId,
                            PersonId = input.PersonId,
                            SalesInvoiceId = invoice.Id,
                            CreateDate = input.DocumentDate.ToString("yyyy/MM/dd"),
                            CreateTime = DateTime.Now,
                            CreateBy = "API",
                            Enabled = true,
                            IsDeleted = false
                        };
                        _dbContext.FinancialTransactions.Add(handlingCost);
                    }
                    else
                    {
                        handlingCost.TransactionTypeEnum = FinancialTransactionType.PersonPayment;
                        handlingCost.BankTransactionTypeEnum = CashMovementDirection.Discount;
                        handlingCost.TransactionDate = input.DocumentDate;
                        handlingCost.DocumentDate = input.DocumentDate;
                        handlingCost.ExchangeTotalAmount = 0m;
                        handlingCost.ExchangeAmount = 0m;
                        handlingCost.FinalAmount = 0m;
                        handlingCost.IsConfirmed = false;
                        handlingCost.Description = "حق الزحمه";
                        handlingCost.BankDescription = "حق الزحمه";
                        handlingCost.CashAssetBankId = null;
                        handlingCost.ReceiverCashAssetId = null;
                        handlingCost.AreaCostLevel = 2;
                        handlingCost.CostLevelId = tollCostCenterId;
                        handlingCost.PersonId = input.PersonId;
                        handlingCost.SalesInvoiceId = invoice.Id;
                        handlingCost.IsDeleted = false;
                        handlingCost.Enabled = true;
                    }
                }

                // This final save writes the charge entries, the commission entries and the
                // handling entry before the single commit.
                await _dbContext.SaveChangesAsync(cancellationToken);

                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                // If the commit is never reached, disposing the transaction rolls back all the
                // work, including the soft delete of the old invoice.
                if (transaction != null)
                    await transaction.DisposeAsync();
                _invoiceLock.Release();
            }
        }
    }
}
