/*
 * Records warehouse issue slips that take quantity out of a chosen inbound stock lot, and lists,
 * reads, edits and deletes them through EF Core. Create, update and delete keep each lot's
 * RemainQuantity and IsClosed flag in step with the issue lines. Creating deducts from the lot.
 * Editing returns the old amount to the previous lot before deducting from the new one. Deleting
 * returns every line's amount. Each of these stages its stock changes on tracked entities and
 * commits them with the issue in a single SaveChangesAsync, so an exception raised before that
 * point leaves the method's staged changes unsaved. Paged listing filters and sorts in the
 * database, reads only the ordered ids first, then loads full rows for one page.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Quanobex.Shared.Kernel.Services;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Trading.Application.Events;

namespace Quanobex.Trading.Infrastructure.Services
{
    /// <summary>
    /// Implements IWarehouseIssueService over TradingDbContext. CreateAsync builds exactly one
    /// WarehouseIssueItem, and the read and edit methods work only with an issue's first line,
    /// while DeleteAsync walks every line.
    /// </summary>
    public class WarehouseIssueService : IWarehouseIssueService
    {
        private readonly TradingDbContext _dbContext;
        private readonly ITradingSettingsService _settingsService;
        private readonly ILogger<WarehouseIssueService> _logger;
        private readonly ICurrentUserService _currentUserService;
        private readonly ITradingLocationResolver _tradingLocationResolver;
        /// <summary>
        /// Used only by CreateAsync, to announce a new issue after it has been stored.
        /// </summary>
        private readonly IEventPublisher _eventPublisher;

        public WarehouseIssueService(
            TradingDbContext dbContext,
            ITradingSettingsService settingsService,
            ILogger<WarehouseIssueService> logger,
            ICurrentUserService currentUserService,
            ITradingLocationResolver tradingLocationResolver,
            IEventPublisher eventPublisher)
        {
            _dbContext = dbContext;
            _settingsService = settingsService;
            _logger = logger;
            _currentUserService = currentUserService;
            _tradingLocationResolver = tradingLocationResolver;
            _eventPublisher = eventPublisher;
        }

        /// <summary>
        /// Validates the input, checks the source and the chosen inbound lot, and deducts the
        /// rounded quantity from that lot. It then adds the issue with its single line and saves
        /// both together. Every validation failure is a plain Exception with a Persian message.
        /// </summary>
        public async Task<object> CreateAsync(CreateWarehouseIssueDto input, CancellationToken ct = default)
        {
            // Normalises the receiver name with the ToPersianString extension before anything is
            // logged or stored; a null name becomes an empty string.
            input.ReceiverName = (input.ReceiverName?.ToPersianString() ?? string.Empty);

            _logger.LogInformation("درخواست ثبت حواله خروج انبار جدید برای منبع {SourceId}", input.SourceId);

            // Rejects a non-positive item id and a null, zero or negative amount before any
            // database read.
            if (input.ItemId <= 0 || input.Amount == null || input.Amount <= 0)
            {
                _logger.LogWarning("ثبت حواله انبار لغو شد: مقادیر کالا ({ItemId}) یا مقدار حواله ({Amount}) نامعتبر است.", input.ItemId, input.Amount);
                throw new Exception("انتخاب کالا و مقدار معتبر الزامی است.");
            }

            // The shipper source must exist before any stock is touched.
            var source = await _dbContext.ShipperSources.FirstOrDefaultAsync(s => s.Id == input.SourceId, ct);
            if (source == null)
            {
                _logger.LogWarning("ثبت حواله انبار لغو شد: منبع (صاحب بار) با شناسه {SourceId} یافت نشد.", input.SourceId);
                throw new Exception("منبع (گلخانه / صاحب بار) یافت نشد.");
            }

            var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);
            // Quantity precision is the system setting capped at two decimals, so a setting of 3
            // still gives 2 places.
            int decimalPlaces = Math.Min(systemSettings.QuantityDecimalPlaces, 2);
            // Math.Round uses to-even rounding by default: with 2 places, 12.345 becomes 12.34;
            // with 0 places, 7.5 becomes 8.
            var roundedQty = Math.Round(input.Amount ?? 0m, decimalPlaces);

            // دریافت یا ایجاد محموله ورودی
            if (input.WarehouseInboundItemId == null || input.WarehouseInboundItemId <= 0)
                throw new Exception("انتخاب موجودی کالا الزامی است.");

            // Loaded as a tracked entity, so the RemainQuantity change below is written by the
            // same SaveChangesAsync that stores the issue.
            var inboundItem = await _dbContext.WarehouseInboundItems
                .FirstOrDefaultAsync(x => x.Id == input.WarehouseInboundItemId.Value, ct);

            if (inboundItem is null)
                throw new Exception("محموله ورودی یافت نشد.");

            // The check uses the rounded quantity, and asking for exactly the remaining amount is
            // allowed.
            if (inboundItem.RemainQuantity < roundedQty)
                throw new Exception($"موجودی این محموله کافی نیست (مانده: {inboundItem.RemainQuantity}).");

            // کم کردن موجودی محموله
            inboundItem.RemainQuantity -= roundedQty;
            // Example: RemainQuantity 10 and a rounded quantity of 10 leave 0 and set IsClosed. A
            // quantity of 4 leaves 6 and does not touch the flag.
            if (inboundItem.RemainQuantity <= 0)
                inboundItem.IsClosed = true;

            var itemMaster = await _dbContext.WarehouseItems.FindAsync(new object[] { input.ItemId }, ct);

            // The location id and the next issue code are both awaited while the entity is built,
            // before it is added to the context.
            var entity = new WarehouseIssue
            {
                LocationId = await _tradingLocationResolver.ResolveCurrentLocationIdAsync(ct),
                IssueCode = await GenerateIssueCodeAsync(ct),
                SourceId = source.Id,
                ReceiverName = input.ReceiverName,
                ReceiverNationalCode = input.ReceiverNationalCode,
                ReceiverMobile = input.ReceiverMobile,
                PreInvoiceDate = input.PreInvoiceDate ?? TrueAppTime.TehranTime,
                DocumentUrls = input.DocumentUrls ?? new System.Collections.Generic.List<string>(),
                IsSyncedToLegacy = false,
                Items = new WarehouseIssueItem[]
                {
                    new WarehouseIssueItem
                    {
                        // The lot id is kept as given, because the earlier check already proved it
                        // positive. Price falls back from input.Price to the lot's
                        // DefaultSalePrice and then to 0. LineTotal, when not supplied, is the
                        // rounded quantity times that price: 2.5 units at 40000 give 100000.
                        WarehouseItemId = input.ItemId,
                        WarehouseInboundItemId = input.WarehouseInboundItemId > 0 ? input.WarehouseInboundItemId : null,
                        Amount = roundedQty,
                        Price = input.Price ?? inboundItem?.DefaultSalePrice ?? 0m,
                        LineTotal = input.LineTotal ?? (roundedQty * (input.Price ?? inboundItem?.DefaultSalePrice ?? 0m))
                    }
                }
            };

            try
            {
                // The new issue and the lot deduction staged above are committed together here.
                _dbContext.WarehouseIssues.Add(entity);
                await _dbContext.SaveChangesAsync(ct);
                _logger.LogInformation("حواله انبار {IssueId} با کد {IssueCode} با موفقیت ثبت شد.", entity.Id, entity.IssueCode);

                // The event is published only after the save succeeds. Because the call is inside
                // the try, a publishing error is also caught by the handler below, logged and
                // rethrown, after the issue has already been stored.
                await _eventPublisher.PublishAsync(new WarehouseIssueCreatedEvent
                {
                    IssueId = entity.Id
                });

                // Callers receive an anonymous object carrying only the code and the creation
                // time.
                return new { IssueCode = entity.IssueCode, CreatedAt = entity.CreatedAt };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در زمان ذخیره حواله خروج انبار جدید برای منبع {SourceId}", input.SourceId);
                // Rethrows after logging, so the caller still gets the original exception.
                throw;
            }
        }

        /// <summary>
        /// Builds a filtered, sorted query and reads all matching ids in order. From these it takes
        /// the total and cuts one page in memory. It then loads full rows for just that page, with
        /// source and product data, and maps each one to a list DTO from its first line. Page is
        /// 1-based.
        /// </summary>
        public async Task<PagedResultDto<WarehouseIssueListDto>> GetPagedListAsync(WarehouseIssueFilterDto filter, CancellationToken ct = default)
        {
            var q = _dbContext.WarehouseIssues.AsNoTracking().AsQueryable();

            if (!string.IsNullOrWhiteSpace(filter.IssueCode))
                q = q.Where(x => x.IssueCode.Replace("-", "").Contains(filter.IssueCode.Replace("-", "")));
            if (filter.SourceId.HasValue)
                q = q.Where(x => x.SourceId == filter.SourceId.Value);
            // Both date ranges are inclusive at each end.
            if (filter.CreatedAtFrom.HasValue)
                q = q.Where(x => x.CreatedAt >= filter.CreatedAtFrom.Value);
            if (filter.CreatedAtTo.HasValue)
                q = q.Where(x => x.CreatedAt <= filter.CreatedAtTo.Value);
            if (filter.PreInvoiceDateFrom.HasValue)
                q = q.Where(x => x.PreInvoiceDate >= filter.PreInvoiceDateFrom.Value);
            if (filter.PreInvoiceDateTo.HasValue)
                q = q.Where(x => x.PreInvoiceDate <= filter.PreInvoiceDateTo.Value);
            if (!string.IsNullOrWhiteSpace(filter.ReceiverName))
                q = q.Where(x => x.ReceiverName.Contains(filter.ReceiverName));
            
            // Keeps issues that have at least one line whose product is among the requested ids; a
            // null or empty list applies no filter.
            if (filter.ItemIds != null && filter.ItemIds.Any())
                q = q.Where(x => x.Items.Any(i => filter.ItemIds.Contains(i.WarehouseItemId)));

            if (!string.IsNullOrWhiteSpace(filter.SortBy))
            {
                // SortBy is matched case-insensitively. sourceid sorts by the source's Title and
                // itemid by the first line's product Title, not by numeric ids. An unrecognised
                // key falls back to CreatedAt in the requested direction, and no key at all gives
                // newest first.
                q = filter.SortBy.ToLower() switch
                {
                    "issuecode" => filter.SortDescending ? q.OrderByDescending(x => x.IssueCode) : q.OrderBy(x => x.IssueCode),
                    "sourceid" => filter.SortDescending ? q.OrderByDescending(x => x.Source.Title) : q.OrderBy(x => x.Source.Title),
                    "preinvoicedate" => filter.SortDescending ? q.OrderByDescending(x => x.PreInvoiceDate) : q.OrderBy(x => x.PreInvoiceDate),
                    "receivername" => filter.SortDescending ? q.OrderByDescending(x => x.ReceiverName) : q.OrderBy(x => x.ReceiverName),
                    "itemid" => filter.SortDescending ? q.OrderByDescending(x => x.Items.FirstOrDefault().WarehouseItem.Title) : q.OrderBy(x => x.Items.FirstOrDefault().WarehouseItem.Title),
                    "amount" => filter.SortDescending ? q.OrderByDescending(x => x.Items.FirstOrDefault().Amount) : q.OrderBy(x => x.Items.FirstOrDefault().Amount),
                    "createdat" => filter.SortDescending ? q.OrderByDescending(x => x.CreatedAt) : q.OrderBy(x => x.CreatedAt),
                    _ => filter.SortDescending ? q.OrderByDescending(x => x.CreatedAt) : q.OrderBy(x => x.CreatedAt)
                };
            }
            else
            {
                q = q.OrderByDescending(x => x.CreatedAt);
            }

            // فاز اول: دریافت شناسه‌ها و تعداد کل (سبک، بدون Include سنگین)
            var allIds = await q
                .Select(x => x.Id)
                .ToListAsync(ct);

            // The total is taken from the full id list, so it counts every match, not just the
            // page.
            var totalCount = allIds.Count;

            // Example: Page 3 with PageSize 20 skips 40 ids and takes up to 20. A page past the
            // end gives an empty list.
            var pagedIds = allIds
                .Skip((filter.Page - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToList();

            // An empty page returns only the total and paging values, without setting Data, and
            // skips the second query.
            if (!pagedIds.Any())
                return new PagedResultDto<WarehouseIssueListDto>
                {
                    TotalCount = totalCount,
                    Page = filter.Page,
                    PageSize = filter.PageSize
                };

            // فاز دوم: دریافت داده کامل با Include فقط برای همان شناسه‌های صفحه
            var baseQuery = _dbContext.WarehouseIssues
                .AsNoTracking()
                .Include(x => x.Source)
                .Include(x => x.Items)
                .ThenInclude(i => i.WarehouseItem);

            // Contains over the in-memory id list becomes a set-membership filter in SQL, and the
            // rows come back in no guaranteed order.
            var rows = await baseQuery
                .Where(x => pagedIds.Contains(x.Id))
                .ToListAsync(ct);

            // فاز سوم: مرتب‌سازی s اساس pagedIds + تبدیل به DTO
            var ordered = pagedIds
                .Join(rows, id => id, r => r.Id, (id, r) => r)
                .ToList();

            // ordered follows pagedIds, because Join keeps the order of its outer sequence. An
            // issue with no lines maps to an empty title and unit, a zero legacy id, status 0 and
            // amount 0. Source is read with the null-forgiving operator.
            var data = ordered.Select(x =>
            {
                var firstItem = x.Items.FirstOrDefault();
                return new WarehouseIssueListDto
                {
                    Id = x.Id,
                    IssueCode = x.IssueCode,
                    SourceName = x.Source!.Title,
                    SourceLegacyId = x.Source.LegacyPersonId ?? 0,
                    ReceiverName = x.ReceiverName,
                    ReceiverNationalCode = x.ReceiverNationalCode,
                    ReceiverMobile = x.ReceiverMobile,
                    ItemTitle = firstItem?.WarehouseItem!.Title ?? "",
                    ItemLegacyId = firstItem?.WarehouseItem.LegacyId ?? 0,
                    UnitName = firstItem?.WarehouseItem.UnitName ?? "",
                    ItemStatus = firstItem is not null ? (int)firstItem.WarehouseItem.Status : 0,
                    VendorTitle = firstItem?.WarehouseItem.VendorTitle,
                    Amount = firstItem?.Amount ?? 0m,
                    Price = firstItem?.Price,
                    LineTotal = firstItem?.LineTotal,
                    CreatedAt = x.CreatedAt,
                    PreInvoiceDate = x.PreInvoiceDate,
                    HasDocuments = x.DocumentUrls != null && x.DocumentUrls.Any(),
                    AdvanceContractId = x.AdvanceContractId
                };
            }).ToList();

            return new PagedResultDto<WarehouseIssueListDto>
            {
                Data = data,
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        /// <summary>
        /// Reads every stored issue code, including rows hidden by global query filters. It passes
        /// them, with the argument 1 and the configured digit count, to the shared
        /// GenerateNextDailyCodeAsync extension, which returns the next code.
        /// </summary>
        private async Task<string> GenerateIssueCodeAsync(CancellationToken ct)
        {
            var settings = await _settingsService.GetWarehouseIssueSettingsAsync(ct);
            return await _dbContext.WarehouseIssues
                .IgnoreQueryFilters()
                .Select(x => x.IssueCode)
                .GenerateNextDailyCodeAsync(1, settings.CodeDigits, ct);
        }

        /// <summary>
        /// Adds one to PrintCount and saves. An unknown id is ignored, with no error and no log
        /// entry.
        /// </summary>
        public async Task IncrementPrintCountAsync(int id, CancellationToken ct = default)
        {
            var entity = await _dbContext.WarehouseIssues.FindAsync(id);
            if (entity != null)
            {
                entity.PrintCount += 1;
                await _dbContext.SaveChangesAsync(ct);
            }
        }

        /// <summary>
        /// Loads the issue with its source and its lines' products, then flattens it into a detail
        /// DTO built from the first line. A missing id is logged and thrown. Missing navigation
        /// data falls back to empty strings, 0, null or the Unknown status.
        /// </summary>
        public async Task<WarehouseIssueDetailDto> GetByIdAsync(int id, CancellationToken ct = default)
        {
            var entity = await _dbContext.WarehouseIssues
                .Include(x => x.Source)
                .Include(x => x.Items)
                .ThenInclude(i => i.WarehouseItem)
                .FirstOrDefaultAsync(x => x.Id == id, ct);

            if (entity == null)
            {
                _logger.LogWarning("دریافت حواله خروج انبار لغو شد: حواله با شناسه {IssueId} یافت نشد.", id);
                throw new Exception("حواله یافت نشد.");
            }

            var firstItem = entity.Items.FirstOrDefault();

            return new WarehouseIssueDetailDto
            {
                Id = entity.Id,
                LocationId = entity.LocationId,
                IssueCode = entity.IssueCode,
                SourceId = entity.SourceId,
                SourceName = entity.Source?.Title ?? "",
                ReceiverName = entity.ReceiverName,
                ReceiverNationalCode = entity.ReceiverNationalCode,
                ReceiverMobile = entity.ReceiverMobile,
                ItemId = firstItem?.WarehouseItemId ?? 0,
                WarehouseInboundItemId = firstItem?.WarehouseInboundItemId,
                ItemTitle = firstItem?.WarehouseItem?.Title ?? "",
                UnitName = firstItem?.WarehouseItem?.UnitName ?? "",
                ItemStatus = (int)(firstItem?.WarehouseItem?.Status ?? WarehouseItemStatus.Unknown),
                VendorTitle = firstItem?.WarehouseItem?.VendorTitle,
                Amount = firstItem?.Amount ?? 0m,
                Price = firstItem?.Price,
                LineTotal = firstItem?.LineTotal,
                DocumentUrls = entity.DocumentUrls ?? new System.Collections.Generic.List<string>(),
                CreatedAt = entity.CreatedAt,
                PreInvoiceDate = entity.PreInvoiceDate,
                PrintCount = entity.PrintCount
            };
        }

        /// <summary>
        /// Replaces the whole document list, and null clears it to an empty list. Stock and the
        /// sync flag are left unchanged.
        /// </summary>
        public async Task UpdateDocumentsAsync(int id, System.Collections.Generic.List<string> documentUrls, CancellationToken ct = default)
        {
            var entity = await _dbContext.WarehouseIssues.FirstOrDefaultAsync(x => x.Id == id, ct);
            if (entity == null) throw new Exception("حواله یافت نشد.");

            entity.DocumentUrls = documentUrls ?? new System.Collections.Generic.List<string>();
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogInformation("مستندات حواله انبار {IssueId} بروزرسانی شد.", id);
        }

        /// <summary>
        /// Edits an issue and moves stock between lots. The old line's amount goes back to its
        /// previous lot, then the new rounded amount is taken from the chosen lot. Everything is
        /// staged on tracked entities and committed by one SaveChangesAsync at the end, so an
        /// exception before that leaves this call's edits unsaved.
        /// </summary>
        public async Task UpdateAsync(int id, CreateWarehouseIssueDto input, CancellationToken ct = default)
        {
            input.ReceiverName = (input.ReceiverName?.ToPersianString() ?? string.Empty);

            _logger.LogInformation("شروع ویرایش حواله خروج انبار با شناسه {IssueId}", id);

            // Lines are included so the first one can be edited or, when there is none, a new one
            // added.
            var entity = await _dbContext.WarehouseIssues
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == id, ct);

            if (entity == null)
            {
                _logger.LogWarning("ویرایش حواله انبار لغو شد: حواله با شناسه {IssueId} یافت نشد.", id);
                throw new Exception("حواله یافت نشد.");
            }

            if (input.ItemId <= 0 || input.Amount == null || input.Amount <= 0)
            {
                _logger.LogWarning("ویرایش حواله انبار {IssueId} لغو شد: مقادیر کالا ({ItemId}) یا مقدار حواله ({Amount}) نامعتبر است.", id, input.ItemId, input.Amount);
                throw new Exception("انتخاب کالا و مقدار معتبر الزامی است.");
            }

            var systemSettings = await _settingsService.GetSystemSettingsAsync(ct);
            // Same precision rule as CreateAsync: the setting capped at two places.
            int decimalPlaces = Math.Min(systemSettings.QuantityDecimalPlaces, 2);
            var roundedQty = Math.Round(input.Amount ?? 0m, decimalPlaces);

            var itemMaster = await _dbContext.WarehouseItems.FindAsync(new object[] { input.ItemId }, ct);

            // بروزرسانی اطلاعات حواله
            entity.SourceId = input.SourceId;
            // Header fields are overwritten from the input. A null PreInvoiceDate keeps the stored
            // date, but a null DocumentUrls clears the list. IsSyncedToLegacy is reset to false on
            // every edit.
            entity.ReceiverName = input.ReceiverName;
            entity.ReceiverNationalCode = input.ReceiverNationalCode;
            entity.ReceiverMobile = input.ReceiverMobile;
            entity.PreInvoiceDate = input.PreInvoiceDate ?? entity.PreInvoiceDate;
            entity.DocumentUrls = input.DocumentUrls ?? new System.Collections.Generic.List<string>();
            entity.IsSyncedToLegacy = false;

            var firstItem = entity.Items.FirstOrDefault();

            // دریافت یا ایجاد محموله ورودی
            if (input.WarehouseInboundItemId == null || input.WarehouseInboundItemId <= 0)
                throw new Exception("انتخاب موجودی کالا الزامی است.");

            // When the edit keeps the same lot, the FindAsync below returns this same tracked
            // instance, so the restore and the deduction act on one object.
            var inboundItem = await _dbContext.WarehouseInboundItems
                .FirstOrDefaultAsync(x => x.Id == input.WarehouseInboundItemId.Value, ct);

            if (inboundItem is null)
                throw new Exception("محموله ورودی یافت نشد.");

            if (firstItem is not null)
            {
                // Only a line that points at a lot gets its old amount returned.
                if (firstItem.WarehouseInboundItemId.HasValue)
                {
                    // بازگرداندن مانده به محموله قبلی
                    var prevInbound = await _dbContext.WarehouseInboundItems.FindAsync(new object[] { firstItem.WarehouseInboundItemId.Value }, ct);
                    if (prevInbound is not null)
                    {
                        // Same-lot example: RemainQuantity 3 plus an old amount of 5 becomes 8, so
                        // changing the amount to 7 passes the check and leaves 1. With a different
                        // lot, the old lot gets the 5 back, and the new lot alone must cover the
                        // 7.
                        prevInbound.RemainQuantity += firstItem.Amount;
                        // The previous lot is reopened whatever quantity it now holds.
                        prevInbound.IsClosed = false;
                    }
                }

                // کم کردن موجودی جدید
                if (inboundItem.RemainQuantity < roundedQty)
                    throw new Exception($"موجودی این محموله کافی نیست (مانده: {inboundItem.RemainQuantity}).");

                // Deducts and closes at zero, as in CreateAsync.
                inboundItem.RemainQuantity -= roundedQty;
                if (inboundItem.RemainQuantity <= 0) inboundItem.IsClosed = true;

                // بروزرسانی آیتم
                firstItem.WarehouseItemId = input.ItemId;
                firstItem.WarehouseInboundItemId = input.WarehouseInboundItemId;
                firstItem.Amount = roundedQty;
                // Price falls back to the lot's DefaultSalePrice, without CreateAsync's final zero
                // default. A missing LineTotal is computed from the price just assigned.
                firstItem.Price = input.Price ?? inboundItem.DefaultSalePrice;
                firstItem.LineTotal = input.LineTotal ?? (roundedQty * firstItem.Price);
            }
            else
            {
                // کم کردن موجودی جدید
                if (inboundItem.RemainQuantity < roundedQty)
                    throw new Exception($"موجودی این محموله کافی نیست (مانده: {inboundItem.RemainQuantity}).");

                inboundItem.RemainQuantity -= roundedQty;
                if (inboundItem.RemainQuantity <= 0) inboundItem.IsClosed = true;

                // An issue with no lines gets one new line built from the input, and no previous
                // lot is restored in this branch.
                entity.Items.Add(new WarehouseIssueItem
                {
                    WarehouseItemId = input.ItemId,
                    WarehouseInboundItemId = input.WarehouseInboundItemId,
                    Amount = roundedQty,
                    Price = input.Price ?? inboundItem.DefaultSalePrice,
                    LineTotal = input.LineTotal ?? (roundedQty * (input.Price ?? inboundItem.DefaultSalePrice))
                });
            }

            try
            {
                // Commits the header edits, the restored and deducted lot quantities and the line
                // change together.
                await _dbContext.SaveChangesAsync(ct);
                _logger.LogInformation("حواله انبار {IssueId} با موفقیت ویرایش شد.", id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در زمان ذخیره ویرایش حواله انبار {IssueId}.", id);
                throw;
            }
        }

        /// <summary>
        /// Deletes an issue after returning each line's amount to its lot and queuing legacy
        /// deletions. A missing id is only logged, not thrown.
        /// </summary>
        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            _logger.LogInformation("شروع حذف حواله خروج انبار با شناسه {IssueId}", id);

            var issue = await _dbContext.WarehouseIssues
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == id, ct);

            if (issue != null)
            {
                try
                {
                    // بازگرداندن موجودی قبلی جهت حذف واقعی
                    foreach (var item in issue.Items)
                    {
                        // Lines without a lot are skipped. Example: a closed lot at 0 with a
                        // 4-unit line becomes 4 and is reopened.
                        if (item.WarehouseInboundItemId.HasValue)
                        {
                            var inboundItem = await _dbContext.WarehouseInboundItems.FindAsync(new object[] { item.WarehouseInboundItemId.Value }, ct);
                            if (inboundItem is not null)
                            {
                                inboundItem.RemainQuantity += item.Amount;
                                inboundItem.IsClosed = false;
                            }
                        }
                    }

                    // A positive legacy id on the issue queues a ParDar deletion. SyncDeleteQueue
                    // rows are added through Set<T>() so they are saved with the removal.
                    if (issue.LegacyPardarId.HasValue && issue.LegacyPardarId.Value > 0)
                    {
                        _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue
                        {
                            EntityType = "ParDar",
                            LegacyId = issue.LegacyPardarId.Value
                        });
                    }

                    foreach (var item in issue.Items)
                    {
                        // Each line with a positive legacy id queues its own Mizan deletion.
                        if (item.LegacyMizanId.HasValue && item.LegacyMizanId.Value > 0)
                        {
                            _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue
                            {
                                EntityType = "Mizan",
                                LegacyId = item.LegacyMizanId.Value
                            });
                        }
                    }

                    // The removal, the lot restores and the queue entries are all committed by
                    // this single SaveChangesAsync.
                    _dbContext.WarehouseIssues.Remove(issue);
                    await _dbContext.SaveChangesAsync(ct);
                    _logger.LogInformation("حواله انبار {IssueId} با موفقیت حذف شد.", id);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "خطا در زمان حذف حواله خروج انبار {IssueId}.", id);
                    throw;
                }
            }
            else
            {
                _logger.LogWarning("حذف لغو شد: حواله انبار {IssueId} یافت نشد.", id);
            }
        }
    }
}
