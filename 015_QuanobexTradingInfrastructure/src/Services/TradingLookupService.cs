using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public class TradingLookupService : ITradingLookupService
{
    // ==========================================
    // 1. SHIPPER & PERSON LOOKUPS
    // ==========================================

    public async Task<List<LookupItemDto>> SearchShipperSourcesAsync(string term, CancellationToken cancellationToken)
    {

        // This throws KeyNotFoundException when the system code row is missing, so the whole
        // shipper source search fails rather than returning unfiltered results. The Id is used to
        // exclude the cash-and-sales person from both queries.
        var cashSalesCode = await GetCashSalesCodeAsync(cancellationToken);

        var query = _dbContext.ShipperSources
            .AsNoTracking()
                .Include(s => s.Shipper)
                    .ThenInclude(sh => sh.Person)
            .Where(s=> s.LegacyPersonId != cashSalesCode.Id)
            .AsQueryable();

        var personQuery = _dbContext.Persons
            .AsNoTracking()
            .Include(p => p.ShipperRole)
                .ThenInclude(s => s.Sources)
            .Where(p => p.LegacyId != cashSalesCode.Id)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(term))
        {
            // A term that parses as an int is also matched against legacy person codes. A term
            // like "abc" leaves isNumber false, so the legacy-id clause can never match.
            bool isNumber = int.TryParse(term, out int legacyId);
            query = query.Where(s => s.Title.Contains(term) ||
                                      s.Shipper.Person.FullName.Contains(term) ||
                                      (isNumber && s.LegacyPersonId == legacyId));

            personQuery = personQuery.Where(p =>
                                      p.FullName.Contains(term) ||
                                      p.Mobile.Contains(term) ||
                                      (isNumber && p.LegacyId == legacyId));
        }

        // This filter is applied after the term filter and regardless of the term. Persons who
        // already have a shipper role with at least one source are left out, because they already
        // appear through their sources above.
        personQuery = personQuery.Where(p => p.ShipperRole == null || !p.ShipperRole.Sources.Any());

        var results = await query.Select(s => new LookupItemDto
        {
            // Using Source ID directly
            Id = s.Id,
            Title = s.Title,
            SubTitle = s.LegacyPersonId > 0 ? $"کد: {s.LegacyPersonId}" : null,
            ExtraData = JsonSerializer.Serialize(new { type = "Source", defaultContractType = s.Shipper.DefaultContractType })
        }).ToListAsync(cancellationToken);

        // Persons are returned with a negated Id so a caller can tell them apart from source Ids
        // in the same list. A person with Id 7 comes back as -7. This relies on person Ids being
        // positive, so that positive values always mean a source.
        var persons = await personQuery.Select(p => new LookupItemDto
        {
            // Flip negative for unlinked persons
            Id = -p.Id,
            Title = p.FullName,
            SubTitle = p.LegacyId > 0 ? $"کد: {p.LegacyId}" : null,
            ExtraData = JsonSerializer.Serialize(new { type = "Person" })
        }).ToListAsync(cancellationToken);

        // Combine sources before persons, then apply the match sorting
        var combined = results.Concat(persons).ToList();

        // Sources come before persons in the list, but the final order comes only from
        // SortLookupResults, which also cuts the list to 40.
        return SortLookupResults(combined, term, false);
    }

    public async Task<List<LookupItemDto>> SearchFinancialTransactionsAsync(string? term, CancellationToken cancellationToken)
    {
        // 1. دریافت شماره تراکنش‌های ثبت شده در جدول DepositNumberUsages
        // از آنجایی که در فرم تسویه از این آیدها به عنوان LinkedFinancialTransactionIds استفاده شده، آن‌ها را فیلتر می‌کنیم
        var usedTransactionLegacyIds = await _dbContext.DepositNumberUsages
            .AsNoTracking()
            .Where(usage => usage.TransactionNumber != null)
            .Select(usage => usage.TransactionNumber.Value)
            .ToListAsync(cancellationToken);

        // 2. پرس‌وجوی مستقیم از جدول تراکنش‌های مالی بدون جوین
        var query = _dbContext.FinancialTransactions
            .AsNoTracking()
            .Where(ft => !usedTransactionLegacyIds.Contains(ft.LegacyId))
            .AsQueryable();

        // 3. اعمال فیلتر جستجوی متنی بر روی فیلدهای خود جدول تراکنش‌های مالی
        if (!string.IsNullOrWhiteSpace(term))
        {
            // When the term is numeric, the database query also returns transactions that matched
            // on LegacyId. If their serials and account number do not contain the term, the loop
            // below drops them, so a LegacyId-only match produces no rows.
            bool isNumber = int.TryParse(term, out int numericTerm);
            query = query.Where(ft =>
                (isNumber && (ft.LegacyId == numericTerm || ft.AccountNumberLegacyId == numericTerm)) ||
                ft.SerialNumbers.Contains(term)
            );
        }
        else
        {
            // چون رکورد هر دو شماره سریال و حسابداری را بر می‌گرداند، نباید محدودیت بی‌امان ۴۰ عدد را به کل جدول اعمال کنیم. 
            query = query.Take(500);
        }

        // 4. تصویرسازی داده‌ها در حافظه با روش Load برای هندل کردن لیست‌ها
        var rawTransactions = await query.ToListAsync(cancellationToken);

        // 5. استخراج، مسطح‌سازی و تبدیل به DTO ها (سرویس خودش پردازش می‌کند)
        var lookupItems = new List<LookupItemDto>();
        
        // Each transaction can yield several rows, one for each matching serial number plus one
        // for the account number. Every row shares the same Id, so Id alone does not identify a
        // row, and ExtraData's MatchedType tells them apart.
        foreach (var ft in rawTransactions)
        {
            // الف) استخراج ردیف‌های شماره سریال
            if (!string.IsNullOrWhiteSpace(ft.SerialNumbers))
            {
                var serials = ft.SerialNumbers
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s));

                foreach (var s in serials)
                {
                    // The term is applied again per serial, because the database match only shows
                    // that the comma-joined string contains the term somewhere. A term spanning a
                    // comma, such as "1,2", therefore matches in the database but no single serial
                    // here.
                    if (!string.IsNullOrWhiteSpace(term) && !s.Contains(term))
                        continue;

                    lookupItems.Add(new LookupItemDto
                    {
                        Id = ft.LegacyId,
                        Title = ft.LegacyId.ToString(),
                        SubTitle = $"سریال: {s} | مبلغ: {ft.Amount:N0} تومان | کاربر: {ft.CustomerName}",
                        ExtraData = JsonSerializer.Serialize(new
                        {
                            OriginalLegacyId = ft.LegacyId,
                            MatchedType = "Serial",
                            SerialNumber = s,
                            Amount = ft.Amount
                        })
                    });
                }
            }

            // ب) استخراج ردیف شماره حساب اختصاصی
            if (ft.AccountNumberLegacyId.HasValue && ft.AccountNumberLegacyId.Value > 0)
            {
                // The account number is matched as text with Contains, so term "12" matches
                // account 3120.
                var accNo = ft.AccountNumberLegacyId.Value.ToString();

                if (string.IsNullOrWhiteSpace(term) || accNo.Contains(term))
                {
                    lookupItems.Add(new LookupItemDto
                    {
                        Id = ft.LegacyId,
                        Title = ft.LegacyId.ToString(),
                        SubTitle = $"شماره حساب: {accNo} | مبلغ: {ft.Amount:N0} تومان | کاربر: {ft.CustomerName}",
                        ExtraData = JsonSerializer.Serialize(new
                        {
                            OriginalLegacyId = ft.LegacyId,
                            MatchedType = "AccountNumber",
                            AccountNumber = ft.AccountNumberLegacyId.Value,
                            Amount = ft.Amount
                        })
                    });
                }
            }
        }

        // This result is neither sorted nor capped at 40. Without a term, the row count is bounded
        // only by the 500-transaction limit times the rows per transaction.
        return lookupItems;
    }

    public async Task<LegacySystemCodeItemDto> GetCashSalesCodeAsync(CancellationToken cancellationToken)
    {
        var item = await _dbContext.LegacySystemCodes.FirstOrDefaultAsync(x => x.Code == "CashAndSalesAccountLink", cancellationToken);

        if (item == null)
            throw new KeyNotFoundException("مجموعه کد های سیستمی ناقص است");

        return LegacySystemCodeMapper.ToDto(item);
    }

    public async Task<PaginatedList<LegacySystemCodeItemDto>> SearchLegacySystemCodesAsync(LegacySystemCodeQueryDto query, CancellationToken cancellationToken)
    {
        var dbQuery = _dbContext.LegacySystemCodes.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(query.Keyword))
        {
            var keyword = query.Keyword.Trim().ToLower();
            dbQuery = dbQuery.Where(x => x.Code.ToLower().Contains(keyword) || x.RelatedData.ToLower().Contains(keyword));
        }

        if (query.CodeVersion.HasValue)
            dbQuery = dbQuery.Where(x => x.CodeVersion == query.CodeVersion.Value);

        // The total is counted after the filters but before paging, so it reflects every matching
        // row.
        var total = await dbQuery.CountAsync(cancellationToken);

        var items = await dbQuery
            .OrderByDescending(x => x.CreatedAt)
            .Skip((query.PageIndex - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(x => new LegacySystemCodeItemDto
            {
                Id = x.Id,
                Code = x.Code,
                RelatedData = x.RelatedData,
                CodeVersion = x.CodeVersion,
                CreatedAt = x.CreatedAt
            })
            .ToListAsync(cancellationToken);

        return new PaginatedList<LegacySystemCodeItemDto>(items, total, query.PageIndex, query.PageSize);
    }

    public async Task<PaginatedList<LookupItemDto>> SearchLegacyLoadLettersAsync(LegacyLoadLetterQueryDto query, CancellationToken cancellationToken)
    {
        // Every letter with a positive LegacyId is loaded into memory before the date and keyword
        // filters run. This lets LegacyId.ToString and .Date run as plain C#, but the cost grows
        // with the size of the table.
        var letters = await _dbContext.LoadingLetters
            .AsNoTracking()
            .Where(l => l.LegacyId > 0)
            .ToListAsync(cancellationToken);

        var filteredQuery = letters.AsQueryable();

        if (query.FromDate.HasValue)
            filteredQuery = filteredQuery.Where(l => l.LoadingLetterDateTime.Date >= query.FromDate.Value.Date);

        if (query.ToDate.HasValue)
            filteredQuery = filteredQuery.Where(l => l.LoadingLetterDateTime.Date <= query.ToDate.Value.Date);

        if (!string.IsNullOrWhiteSpace(query.Keyword))
        {
            var kw = query.Keyword.Trim().ToLower();
            filteredQuery = filteredQuery.Where(l =>
                l.LegacyId.ToString().Contains(kw) ||
                l.Message.ToLower().Contains(kw));
        }

        var sorted = filteredQuery.OrderByDescending(l => l.LoadingLetterDateTime).ToList();
        var count = sorted.Count;

        var dtos = sorted
            .Skip((query.PageIndex - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(l => new LookupItemDto
            {
                Id = l.Id, // Uses the integer Id for the <select> value
                Title = l.LegacyId.ToString(), // Using the int directly avoids the FA/EN Calendar conversion
                SubTitle = l.LoadingLetterDateTime.ToString("yyyy/MM/dd"), // Avoids FA formatting, displays in English (e.g. 2026/07/03)
                ExtraData = l.Message
            })
            .ToList();

        return new PaginatedList<LookupItemDto>(dtos, count, query.PageIndex, query.PageSize);
    }

    public async Task<List<LookupItemDto>> SearchPersonsAsync(string term, CancellationToken cancellationToken)
    {
        // When the term is blank, every person passes the filter and the 40-item cap decides which
        // ones are returned.
        bool isNumber = int.TryParse(term, out int legacyId);
        return await _dbContext.Persons
            .AsNoTracking()
            .Where(p => string.IsNullOrWhiteSpace(term) || p.FullName.Contains(term) || p.Mobile.Contains(term) || (isNumber && p.LegacyId == legacyId))
            .Select(p => new LookupItemDto
            {
                Id = p.Id,
                Title = p.FullName,
                SubTitle = !string.IsNullOrWhiteSpace(p.Mobile) ? p.Mobile : (p.LegacyId > 0 ? $"کد: {p.LegacyId}" : null),
                ExtraData = JsonSerializer.Serialize(new { type = "CustomAgent" })
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchShippersForSessionAsync(string term, CancellationToken cancellationToken)
    {
        bool isNumber = int.TryParse(term, out var legacyId);

        var shippers = await _dbContext.Shippers
            .AsNoTracking()
            .Where(s => s.Sources.Count > 0)
            .Include(s => s.Person)
            .Where(s => string.IsNullOrWhiteSpace(term)
                        || s.Person.FullName.Contains(term)
                        || s.Person.Mobile.Contains(term)
                        || (isNumber && s.Person.LegacyId == legacyId))
            .Select(s => new LookupItemDto
            {
                Id = s.Id,
                Title = s.Person.FullName,
                SubTitle = !string.IsNullOrWhiteSpace(s.Person.Mobile) ? s.Person.Mobile : null,
                ExtraData = JsonSerializer.Serialize(new
                {
                    type = "ShipperProfile",
                    legacyPersonId = s.Person.LegacyId
                })
            })
            .Take(40)
            .ToListAsync(cancellationToken);

        // Map these shippers' linked source IDs to their LinkedProfileId
        var sourceIds = await _dbContext.ShipperSources
            .AsNoTracking()
            .Where(s => s.LegacyPersonId > 0 && _dbContext.Persons.Any(p => p.LegacyId == s.LegacyPersonId && p.ShipperRole != null && p.ShipperRole.Id == s.ShipperId))
            .ToListAsync(cancellationToken);

        foreach (var shipper in shippers)
        {
            // Only the first source found for a shipper is linked. When a shipper has several
            // matching sources, which one is picked depends on the order the query returned them.
            var matchedSource = sourceIds.FirstOrDefault(s => s.ShipperId == shipper.Id);
            if (matchedSource != null)
            {
                var dataObj = JsonSerializer.Deserialize<dynamic>(shipper.ExtraData ?? "{}");
                // Persist LinkedProfileId in ExtraData payload for smooth dropdown auto-selection
                var modifiedDto = new LookupItemDto
                {
                    Id = shipper.Id, // Expected select value (Shipper.Id)
                    Title = shipper.Title,
                    SubTitle = $"{shipper.SubTitle} </> SourceId: {matchedSource.Id}", // We'll clean this up at the page level or keep ExtraData structured
                    ExtraData = JsonSerializer.Serialize(new
                    {
                        type = "ShipperProfile",
                        legacyPersonId = shipper.ExtraData.Contains("legacyPersonId") ? JsonSerializer.Deserialize<dynamic>(shipper.ExtraData)?.legacyPersonId?.ToString() : "0",
                        linkedProfileId = matchedSource.Id
                    })
                };
                
                // Explicitly format correct ExtraData
                var dataObjResolved = JsonSerializer.Deserialize<dynamic>(shipper.ExtraData);
                // This second object replaces the one built just above, so the earlier SubTitle
                // with the SourceId suffix never reaches the caller. The final ExtraData keeps
                // type, legacyPersonId as a string ("0" when absent) and linkedProfileId.
                modifiedDto = new LookupItemDto
                {
                    Id = shipper.Id,
                    Title = shipper.Title,
                    SubTitle = shipper.SubTitle,
                    ExtraData = JsonSerializer.Serialize(new
                    {
                        type = "ShipperProfile",
                        legacyPersonId = dataObjResolved?.legacyPersonId?.ToString() ?? "0",
                        linkedProfileId = matchedSource.Id
                    })
                };
                
                // The list slot is replaced in place while the foreach is still running. This is
                // allowed because assigning through the indexer does not change the count, whereas
                // Add or Remove would throw.
                var itemIndex = shippers.IndexOf(shipper);
                shippers[itemIndex] = modifiedDto;
            }
        }

        return shippers;
    }

    public async Task<List<LookupItemDto>> SearchShippersAsync(string term, CancellationToken cancellationToken)
    {
        var query = _dbContext.Shippers
            .AsNoTracking()
            .Include(s => s.Person)
            .AsQueryable();

        // 2. Apply search filter
        if (!string.IsNullOrWhiteSpace(term))
        {
            // Try to parse term as a Legacy ID number
            bool isNumber = int.TryParse(term, out int legacyId);

            // The Person != null guards let shippers without a person still match on GatewayBank.
            // Such shippers get a fallback title and legacyPersonId 0 below.
            query = query.Where(s =>
                // Search by gateway bank
                (s.GatewayBank != null && s.GatewayBank.Contains(term)) ||
                // Search by joined Person FullName
                (s.Person != null && s.Person.FullName.Contains(term)) ||
                // Search by joined Person LegacyId
                (isNumber && s.Person != null && s.Person.LegacyId == legacyId)
            );
        }

        var results = await query
            .Select(s => new LookupItemDto
            {
                Id = s.Id, // Using Id matching BaseEntity context requirement
                Title = s.Person != null ? s.Person.FullName : "حسابدار ناشناخته",
                SubTitle = s.GatewayBank,
                ExtraData = JsonSerializer.Serialize(new
                {
                    shipperId = s.Id,
                    legacyPersonId = s.Person != null ? s.Person.LegacyId : 0,
                    type = "ShipperProfile"
                })
            })
            .Take(40)
            .ToListAsync(cancellationToken);

        return results;
    }

    // ==========================================
    // 2. INTERNAL BACKING TABLE LOOKUPS
    // ==========================================

    public async Task<List<LookupItemDto>> SearchCommodityTypesAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.CommodityTypes
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term) || (t.LegacyValue != null && t.LegacyValue.Contains(term)))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchPackagingFormatsAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.PackagingFormats
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term) || (t.LegacyValue != null && t.LegacyValue.Contains(term)))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchPurchaseLocationsAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.PurchaseLocations
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term) || (t.LegacyValue != null && t.LegacyValue.Contains(term)))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchPaymentTypesAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.PaymentTypes
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term) || (t.LegacyValue != null && t.LegacyValue.Contains(term)))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchStrengthTypesAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.StrengthTypes
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term) || (t.LegacyValue != null && t.LegacyValue.Contains(term)))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchTaxStatusesAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.TaxStatuses
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term) || (t.LegacyValue != null && t.LegacyValue.Contains(term)))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchPackTypesAsync(string term, CancellationToken cancellationToken)
    {
        return await _dbContext.PackTypes
            .AsNoTracking()
            .Where(t => string.IsNullOrWhiteSpace(term) || t.Name.Contains(term))
            .Select(t => new LookupItemDto
            {
                Id = t.Id,
                Title = t.Name,
                SubTitle = t.LegacyValue
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    // ==========================================
    // 3. HELPER: COMPOSITE TITLE LOOKUPS ("This Issue")
    // ==========================================

    public async Task<List<LookupItemDto>> SearchShipperCommoditiesAsync(string? term, CancellationToken cancellationToken)
    {
        var query = _dbContext.ShipperCommodities
            .AsNoTracking()
            .AsSplitQuery()
            .Include(sc => sc.ShipperSource)
                .ThenInclude(s => s.Shipper)
                    .ThenInclude(sh => sh.Person)
            .Include(sc => sc.CommodityType)
            .Include(sc => sc.PackagingFormat)
            .Include(sc => sc.StrengthType)
            .Include(sc => sc.PackType)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(term))
        {
            query = query.Where(sc =>
                sc.ShipperSource.Title.Contains(term) ||
                sc.CommodityType.Name.Contains(term) ||
                sc.PackagingFormat.Name.Contains(term));
        }

        return await query.Select(sc => new LookupItemDto
        {
            Id = sc.Id,
            Title = $"{sc.ShipperSource.Title} - {sc.CommodityType.Name}",
            SubTitle = sc.CommodityType.LegacyValue,
            ExtraData = JsonSerializer.Serialize(new
            {
                sourceId = sc.ShipperSourceId,
                commodityTypeId = sc.CommodityTypeId,
                packagingFormatId = sc.PackagingFormatId,
                packagingType = sc.PackagingFormat.LegacyValue,
                strengthTypeId = sc.StrengthTypeId,
                packTypeId = sc.PackTypeId,
                weight = sc.Weight,
                legacyTimeStamp = sc.LegacyTimeStamp
            })
        }).Take(40).ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchContractsAsync(string? term, CancellationToken cancellationToken)
    {
        var query = _dbContext.ContractHeaders
            .AsNoTracking()
            .AsSplitQuery()
            .Include(c => c.ShipperSource)
                .ThenInclude(s => s.Shipper)
                    .ThenInclude(sh => sh.Person)
            .Include(c => c.TaxStatus)
            .Include(c => c.ContractCommodities)
                .ThenInclude(cc => cc.CommodityType)
            .Include(c => c.ContractCommodities)
                .ThenInclude(cc => cc.PackagingFormat)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(term))
        {
            // Without a term the search is unfiltered and limited only by Take(40), with no
            // explicit order.
            query = query.Where(c => c.ShipperSource.Title.Contains(term) || c.ContractNumber.Contains(term));
        }

        return await query.Select(c => new LookupItemDto
        {
            Id = c.Id,
            Title = $"{c.ShipperSource.Title} - {c.ContractNumber}",
            SubTitle = c.PriceInConfirm.ToString("N0"),
            ExtraData = JsonSerializer.Serialize(new
            {
                sourceId = c.ShipperSourceId,
                taxStatusId = c.TaxStatusId,
                legacyTimeStamp = c.LegacyTimeStamp,
                commodities = c.ContractCommodities.Select(cc => new
                {
                    id = cc.CommodityTypeId,
                    packagingFormatId = cc.PackagingFormatId,
                    price = cc.Price,
                    amount = cc.Amount,
                    legacyTimeStamp = cc.LegacyTimeStamp
                }).ToList()
            })
        }).Take(40).ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchAccountNumbersAsync(string? term, CancellationToken cancellationToken)
    {
        var query = _dbContext.AccountNumbers
            .AsNoTracking()
            .Where(a => a.Number != null && a.Number != "0");

        if (!string.IsNullOrWhiteSpace(term))
        {
            query = query.Where(a =>
                a.Number.Contains(term) ||
                (a.CustomerName != null && a.CustomerName.Contains(term)) ||
                (a.CustomerMobile != null && a.CustomerMobile.Contains(term)) ||
                (a.TransactionReference != null && a.TransactionReference.Contains(term)));
        }

        return await query
            .OrderByDescending(a => a.IsAvailable)
            .ThenBy(a => a.Number)
            .Select(a => new LookupItemDto
            {
                Id = a.Id,
                Title = a.Number!,
                SubTitle = a.IsAvailable ? null : a.CustomerName,
                ExtraData = JsonSerializer.Serialize(new
                {
                    LegacyId = a.LegacyId,
                    CustomerName = a.CustomerName,
                    CustomerMobile = a.CustomerMobile,
                    IsAvailable = a.IsAvailable,
                    TransactionReference = a.TransactionReference,
                    TransactionAt = a.TransactionAt
                })
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// With a blank term and isTitleSorted false, items are ordered by Value descending rather than
    /// by Title. The 40-item cap applies in both branches, so callers get at most 40 items.
    /// </summary>
    private List<LookupItemDto> SortLookupResults(List<LookupItemDto> dtos, string? term, bool isTitleSorted = true)
    {
        if (!string.IsNullOrWhiteSpace(term))
        {
            // The term is trimmed and lowercased for the StartsWith tiers, but the exact-match
            // tier compares the untrimmed term, so " 12 " can reach tier 1 while never reaching
            // tier 0.
            var t = term.Trim().ToLower();

            // Results are ranked in three tiers: 0 when Title or SubTitle equals the term ignoring
            // case, 1 when either starts with it, 2 for everything else. Within a tier items order
            // by Title, and only the first 40 survive. For term "12", a Title "12" ranks 0, a
            // SubTitle "1234" ranks 1, and "A12" ranks 2.
            return dtos
                .OrderBy(d =>
                {
                    // 🥇 Tier 0: Exact Match (Title or SubTitle/Mobile exactly matches term)
                    if (string.Equals(d.Title, term, StringComparison.OrdinalIgnoreCase))
                        return 0;
                    if (!string.IsNullOrWhiteSpace(d.SubTitle) &&
                        string.Equals(d.SubTitle, term, StringComparison.OrdinalIgnoreCase))
                        return 0;

                    // 🥈 Tier 1: Begins With (Title or SubTitle/Mobile starts with term)
                    if (d.Title.ToLower().StartsWith(t))
                        return 1;
                    if (!string.IsNullOrWhiteSpace(d.SubTitle) && d.SubTitle.ToLower().StartsWith(t))
                        return 1;

                    // 🥉 Tier 2: Contains (Fallback anywhere)
                    return 2;
                })
                .ThenBy(d => d.Title)
                .Take(40)
                .ToList();
        }

        // Default fallback sorting if term is empty (alphabetical Title A-Z or Descending Value)
        return isTitleSorted
            ? [.. dtos.OrderBy(d => d.Title).Take(40)]
            : [.. dtos.OrderByDescending(d => d.Value).Take(40)];
    }
}
