/*
 * Builds a paged, filtered list of priced sale lines for customers from a single SQL result that
 * unions sales-invoice items with cargo-dispatch items and joins each line to its product, cargo
 * item, reception, manifest, customer and shipper. Settings and legacy person codes are read first
 * and passed as SQL parameters. Location visibility is then added to the text of both union
 * branches. A stored print-session code returns exactly the rows saved in that session, in their
 * saved order. Otherwise, user filters, a whitelisted sort and paging are layered over the union.
 * One Dapper query computes the totals, and one EF raw query fetches the page. Both result paths
 * pass their rows to ApplyGradingsToCustomerPricingItemsAsync before returning.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Microsoft.Data.SqlClient;
using Dapper;
using Quanobex.Trading.Core.Enums;
using System.Text.Json;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Shared.Kernel.Services;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Returns one page of pricing rows plus totals. It has two exits: the print-session branch
    /// ignores every other filter, the sort and the paging, and the normal branch applies them all.
    /// Totals and the page come from two separate queries over the same filtered union.
    /// </summary>
    public async Task<CustomerPricingPagedResultDto> GetCustomerPricingListAsync(CustomerPricingFilterDto filter, CancellationToken ct = default)
    {
        // When this setting is on, walk-in invoices are attributed to the daily-sales legacy
        // person instead of the cash-sales one. For example, true selects
        // legacyCodes.DailySales.Id.
        var walkinToDailySales = await _baseSettingService.GetValueAsync<bool>("SalesInvoice.WalkinToDailySalesPerson", false, ct);
        var legacyCodes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), ct);
        // This id is used twice in the SQL. The CustomerLegacyId CASE gives it to invoices that
        // have no positive person LegacyId but do have a non-empty TemporaryCustomerName. A
        // negative CustomerId filter also matches on it.
        var defaultCashSalesPersonId = walkinToDailySales ? legacyCodes.DailySales.Id : legacyCodes.CashSales.Id;
        // Only the invoice branch uses these two ids. Invoices whose customer person has either
        // LegacyId are excluded, and invoices with a null LegacyId still pass. Dispatch rows are
        // not filtered by them.
        var completedPersonId = legacyCodes.CompletedPerson.Id;
        var deductionsPersonId = legacyCodes.DeductionsAccount.Id;

        // These three parameters are always added because the base SQL references them in every
        // path. The print-session query receives only these three.
        var parameters = new List<SqlParameter>();
        parameters.Add(new SqlParameter("@CashSalesPersonId", defaultCashSalesPersonId));
        parameters.Add(new SqlParameter("@CompletedPersonId", completedPersonId));
        parameters.Add(new SqlParameter("@DeductionsPersonId", deductionsPersonId));

        var multiLoc = await _baseSettingService.GetValueAsync<bool>("System.EnableMultiLocationUi", false, ct);
        var userLocs = _currentUserService.ActiveLocationIds?.ToList() ?? new List<int>();
        // A location id of -1 in the user's active locations acts as a bypass, so no location
        // filter is added for that user.
        var hasSuperAdmin = userLocs.Contains(-1);

        string locationFilterSi = "";
        string locationFilterCd = "";
        // Location filtering applies only when multi-location UI is enabled, the user lacks the -1
        // entry, and the caller has not set IgnoreLocationFilter.
        if (multiLoc && !hasSuperAdmin && !filter.IgnoreLocationFilter)
        {
            if (userLocs.Any())
            {
                var locIdsStr = string.Join(",", userLocs);
                // Rows with LocationId 0 stay visible to everyone. For example, locations [3,5]
                // yield " AND (si.LocationId = 0 OR si.LocationId IN (3,5)) ". The ids are ints,
                // so the joined text holds only digits and commas.
                locationFilterSi = " AND (si.LocationId = 0 OR si.LocationId IN (" + locIdsStr + ")) ";
                locationFilterCd = " AND (cd.LocationId = 0 OR cd.LocationId IN (" + locIdsStr + ")) ";
            }
            else
            {
                // A user with no active locations gets a condition that is always false, so both
                // branches return no rows.
                locationFilterSi = " AND 1 = 0 ";
                locationFilterCd = " AND 1 = 0 ";
            }
        }

        var whereClauses = new List<string>();

        // Both branches must list the same columns in the same order and with compatible types for
        // UNION ALL. This is why dispatch rows fill IsSingleSale with 0 and use RequestedWeight
        // for all three weight columns. Their LineTotal is computed as RequestedWeight × Price
        // cast to DECIMAL(18,2). The grading columns are typed NULL or 0 in both branches. Id
        // comes from two different tables, so only DocumentType plus Id identifies a row.
        var baseSelect = $@"
            SELECT 
                sii.Id,
                si.CustomerId,
                sii.ProductId,
                cr.SourceId AS ShipperId,
                'Invoice' AS DocumentType,
                si.Id AS DocumentId,
                si.InvoiceCode AS DocumentCode,
                CASE 
                    WHEN cp.LegacyId IS NOT NULL AND cp.LegacyId > 0 THEN cp.LegacyId
                    WHEN si.TemporaryCustomerName IS NOT NULL AND si.TemporaryCustomerName <> '' THEN @CashSalesPersonId
                    ELSE ISNULL(cp.LegacyId, 0)
                END AS CustomerLegacyId,
                ISNULL(cp.FullName, ISNULL(si.TemporaryCustomerName, '')) AS CustomerName,
                ISNULL(p.LegacyId, 0) AS ProductLegacyId,
                p.Name AS ProductName,
                ISNULL(shp.LegacyId, 0) AS ShipperLegacyId,
                ISNULL(ss.Title, ISNULL(cr.TemporaryShipperName, '')) AS ShipperName,
                ci.Title,
                ci.UnitPrice AS PurchasePrice,
                si.CreatedAt AS [Date],
                cm.CreatedAt AS ReceptionDate,
                cm.CargoDate,
                cm.Id AS ManifestId,
                sii.Quantity,
                sii.Weight,
                sii.NetWeight,
                sii.GrossWeight,
                sii.LineTotal,
                sii.Price AS CurrentPrice,
                sii.CargoItemId,
                sii.Comment,
                sii.PriceTrackingLog,
                ci.CategoryPricesJson,
                CAST(CASE WHEN ci.IsSettledInLegacy = 1 OR cm.IsSettledInLegacy = 1 THEN 1 ELSE 0 END AS BIT) AS IsSettled,
                si.IsSingleSale,
                CAST(NULL AS DECIMAL(18,2)) AS GradingScore,
                CAST(NULL AS DECIMAL(18,2)) AS CalculatedScore,
                CAST(NULL AS NVARCHAR(MAX)) AS GradingParameters,
                CAST(NULL AS DATETIME) AS GradingDate,
                CAST(0 AS BIT) AS IsGradingInherited
            FROM Trading.SalesInvoiceItems sii
            INNER JOIN Trading.SalesInvoices si ON sii.SalesInvoiceId = si.Id
            LEFT JOIN Trading.Customers c ON si.CustomerId = c.Id
            LEFT JOIN Trading.Persons cp ON c.PersonId = cp.Id
            INNER JOIN Trading.Products p ON sii.ProductId = p.Id
            INNER JOIN Trading.CargoItems ci ON sii.CargoItemId = ci.Id
            INNER JOIN Trading.CargoReceptions cr ON ci.CargoReceptionId = cr.Id
            INNER JOIN Trading.CargoManifests cm ON cr.ManifestId = cm.Id
            LEFT JOIN Trading.ShipperSources ss ON cr.SourceId = ss.Id
            LEFT JOIN Trading.Shippers sh ON ss.ShipperId = sh.Id
            LEFT JOIN Trading.Persons shp ON sh.PersonId = shp.Id
            WHERE si.Status NOT IN (1, 6) 
              AND sii.CargoItemId IS NOT NULL 
              AND sii.IsDeleted = 0 
              AND si.IsDeleted = 0
              AND (cp.LegacyId IS NULL OR (cp.LegacyId <> @CompletedPersonId AND cp.LegacyId <> @DeductionsPersonId)) -- 👈 فاکتورهای کسورات نیز از قیمت‌گذاری حذف شدند
              {locationFilterSi}

            UNION ALL

            SELECT
                cdi.Id,
                cd.CustomerId,
                ci.ProductId,
                cr.SourceId AS ShipperId,
                'Dispatch' AS DocumentType,
                cd.Id AS DocumentId,
                cd.DispatchCode AS DocumentCode,
                ISNULL(cp.LegacyId, 0) AS CustomerLegacyId,
                ISNULL(cp.FullName, '') AS CustomerName,
                ISNULL(p.LegacyId, 0) AS ProductLegacyId,
                p.Name AS ProductName,
                ISNULL(shp.LegacyId, 0) AS ShipperLegacyId,
                ISNULL(ss.Title, ISNULL(cr.TemporaryShipperName, '')) AS ShipperName,
                ci.Title,
                ci.UnitPrice AS PurchasePrice,
                ISNULL(cd.FinalizedAt, cd.CreatedAt) AS [Date],
                cm.CreatedAt AS ReceptionDate,
                cm.CargoDate,
                cm.Id AS ManifestId,
                CAST(cdi.RequestedQuantity AS DECIMAL(18,3)) AS Quantity,
                cdi.RequestedWeight AS Weight,
                cdi.RequestedWeight AS NetWeight,
                cdi.RequestedWeight AS GrossWeight,
                CAST(cdi.RequestedWeight * cdi.Price AS DECIMAL(18,2)) AS LineTotal,
                cdi.Price AS CurrentPrice,
                cdi.CargoItemId,
                cd.FreightDescription AS Comment,
                cdi.PriceTrackingLog,
                ci.CategoryPricesJson,
                CAST(CASE WHEN ci.IsSettledInLegacy = 1 OR cm.IsSettledInLegacy = 1 THEN 1 ELSE 0 END AS BIT) AS IsSettled,
                CAST(0 AS BIT) AS IsSingleSale,
                CAST(NULL AS DECIMAL(18,2)) AS GradingScore,
                CAST(NULL AS DECIMAL(18,2)) AS CalculatedScore,
                CAST(NULL AS NVARCHAR(MAX)) AS GradingParameters,
                CAST(NULL AS DATETIME) AS GradingDate,
                CAST(0 AS BIT) AS IsGradingInherited
            FROM Trading.CargoDispatchItems cdi
            INNER JOIN Trading.CargoDispatches cd ON cdi.CargoDispatchId = cd.Id
            LEFT JOIN Trading.Customers c ON cd.CustomerId = c.Id
            LEFT JOIN Trading.Persons cp ON c.PersonId = cp.Id
            INNER JOIN Trading.CargoItems ci ON cdi.CargoItemId = ci.Id
            INNER JOIN Trading.Products p ON ci.ProductId = p.Id
            INNER JOIN Trading.CargoReceptions cr ON ci.CargoReceptionId = cr.Id
            INNER JOIN Trading.CargoManifests cm ON cr.ManifestId = cm.Id
            LEFT JOIN Trading.ShipperSources ss ON cr.SourceId = ss.Id
            LEFT JOIN Trading.Shippers sh ON ss.ShipperId = sh.Id
            LEFT JOIN Trading.Persons shp ON sh.PersonId = shp.Id
            WHERE cd.Status NOT IN (1, 3)
              AND cdi.IsDeleted = 0 
              AND cd.IsDeleted = 0
               {locationFilterCd}
        ";

        // 🔹 استراتژی چاپ گروهی (Print Session)
        // اگر کد چاپ ارائه شده باشد، اطلاعات متناظر ذخیره شده را استخراج و همان ردیف‌ها و به همان ترتیب را برمی‌گرداند
        if (!string.IsNullOrWhiteSpace(filter.PrintSessionCode))
        {
            // The session is looked up by its short code, and only sessions stored for the
            // "SalePricing" entity type are considered.
            var session = await _dbContext.PrintSessions
                .FirstOrDefaultAsync(x => x.ShortCode == filter.PrintSessionCode && x.EntityType == "SalePricing", ct);

            // An unknown code stops the request with a plain Exception rather than an empty
            // result.
            if (session == null)
                throw new Exception("کد وارد شده یافت نشد یا نامعتبر است.");

            var settings = await _settingsService.GetSystemSettingsAsync(ct);

            // A session is valid for PrintSessionValidityHours after CreatedAt, measured against
            // Tehran time. For example, with 24 hours, a session created at 10:00 is rejected
            // after 10:00 the next day.
            if (session.CreatedAt.AddHours(settings.PrintSessionValidityHours) < TrueAppTime.TehranTime)
                throw new Exception($"کد وارد شده منقضی شده است. (اعتبار کدها {settings.PrintSessionValidityHours} ساعت می‌باشد)");

            // The stored JSON is a list of uid strings in display order. If it deserializes to
            // null, it is treated as empty.
            var orderedUids = JsonSerializer.Deserialize<List<string>>(session.OrderedIdsJson) ?? new List<string>();

            if (!orderedUids.Any())
            {
                return new CustomerPricingPagedResultDto { TotalCount = 0, Page = 1, PageSize = filter.PageSize };
            }

            // Uids are parsed by prefix and the text after the first underscore. For "Invoice_42",
            // the id is 42. int.Parse throws if that part is not an integer. Uids with any other
            // prefix are skipped here.
            var invIds = orderedUids.Where(u => u.StartsWith("Invoice_")).Select(u => int.Parse(u.Split('_')[1])).ToList();
            var disIds = orderedUids.Where(u => u.StartsWith("Dispatch_")).Select(u => int.Parse(u.Split('_')[1])).ToList();

            // An empty id list would produce invalid SQL like "IN ()", so "-1" is used instead.
            // That list then matches no row.
            var invStr = invIds.Any() ? string.Join(",", invIds) : "-1";
            var disStr = disIds.Any() ? string.Join(",", disIds) : "-1";

            // DocumentType is paired with Id because an invoice item and a dispatch item can share
            // the same numeric Id.
            var whereSql = $" WHERE (DocumentType = 'Invoice' AND Id IN ({invStr})) OR (DocumentType = 'Dispatch' AND Id IN ({disStr})) ";

            var printSessionSql = baseSelect
                .Replace("{locationFilterSi}", "")
                .Replace("{locationFilterCd}", "");

            // The union is wrapped in a CTE so the outer WHERE can use its column aliases
            // DocumentType and Id.
            var finalSql = @"WITH BaseQuery AS (" + printSessionSql + ") SELECT * FROM BaseQuery " + whereSql;
            var fullPrintSessionData = await _dbContext.Database.SqlQueryRaw<CustomerPricingItemDto>(finalSql, parameters.ToArray()).ToListAsync(ct);

            // Joining the stored uid list to the rows on Uid keeps the stored order. A uid with no
            // matching row is dropped, and a uid repeated in the list yields the row once per
            // occurrence.
            var sortedData = orderedUids
                .Join(fullPrintSessionData, uid => uid, r => r.Uid, (uid, r) => r)
                .ToList();

            // Grading is applied after ordering, so it works on exactly the rows that are
            // returned.
            await ApplyGradingsToCustomerPricingItemsAsync(sortedData, ct);

            // TotalCount is the number of stored uids, not the number of rows found. PageSize is
            // set to that count so the whole session is reported as one page.
            return new CustomerPricingPagedResultDto
            {
                Data = sortedData,
                TotalCount = orderedUids.Count,
                TotalQuantity = sortedData.Sum(x => x.Quantity),
                TotalWeight = sortedData.Sum(x => x.Weight),
                Page = 1,
                PageSize = orderedUids.Count
            };
        }

        // A negative CustomerId acts as a cash/walk-in selector. It matches rows whose
        // CustomerLegacyId equals the cash-sales or daily-sales id, and no @CustomerId parameter
        // is added.
        if (filter.CustomerId != null)
        {
            if (filter.CustomerId < 0)
            {
                whereClauses.Add("CustomerLegacyId = @CashSalesPersonId");
            }
            else
            {
                whereClauses.Add("CustomerId = @CustomerId");
                parameters.Add(new SqlParameter("@CustomerId", filter.CustomerId.Value));
            }
        }

        // The term is wrapped in % wildcards, so it matches anywhere within CustomerName.
        if (!string.IsNullOrWhiteSpace(filter.CustomerTerm))
        {
            whereClauses.Add("CustomerName LIKE @CustomerTerm");
            parameters.Add(new SqlParameter("@CustomerTerm", $"%{filter.CustomerTerm}%"));
        }

        if (filter.ProductId != null)
        {
            whereClauses.Add("ProductId = @ProductId");
            parameters.Add(new SqlParameter("@ProductId", filter.ProductId.Value));
        }

        if (filter.DateFrom.HasValue)
        {
            whereClauses.Add("[Date] >= @DateFrom");
            parameters.Add(new SqlParameter("@DateFrom", filter.DateFrom.Value));
        }
        if (filter.DateTo.HasValue)
        {
            whereClauses.Add("[Date] <= @DateTo");
            parameters.Add(new SqlParameter("@DateTo", filter.DateTo.Value));
        }

        if (filter.CargoDateFrom.HasValue)
        {
            whereClauses.Add("CargoDate >= @CargoDateFrom");
            parameters.Add(new SqlParameter("@CargoDateFrom", filter.CargoDateFrom.Value));
        }
        if (filter.CargoDateTo.HasValue)
        {
            whereClauses.Add("CargoDate <= @CargoDateTo");
            parameters.Add(new SqlParameter("@CargoDateTo", filter.CargoDateTo.Value));
        }

        if (filter.ReceptionDateFrom.HasValue)
        {
            whereClauses.Add("ReceptionDate >= @ReceptionDateFrom");
            parameters.Add(new SqlParameter("@ReceptionDateFrom", filter.ReceptionDateFrom.Value));
        }
        if (filter.ReceptionDateTo.HasValue)
        {
            whereClauses.Add("ReceptionDate <= @ReceptionDateTo");
            parameters.Add(new SqlParameter("@ReceptionDateTo", filter.ReceptionDateTo.Value));
        }

        if (!string.IsNullOrWhiteSpace(filter.DocumentCode))
        {
            // Hyphens are removed from both the stored code and the search term before the LIKE. A
            // term of "1024" therefore matches "SI-10-24", because both become "…1024".
            whereClauses.Add("REPLACE(DocumentCode, '-', '') LIKE @DocumentCode");
            parameters.Add(new SqlParameter("@DocumentCode", $"%{filter.DocumentCode.Replace("-", "")}%"));
        }
        if (filter.ShipperId != null)
        {
            whereClauses.Add("ShipperId = @ShipperId");
            parameters.Add(new SqlParameter("@ShipperId", filter.ShipperId.Value));
        }
        if (!string.IsNullOrWhiteSpace(filter.Title))
        {
            whereClauses.Add("Title LIKE @Title");
            parameters.Add(new SqlParameter("@Title", $"%{filter.Title}%"));
        }
        if (!string.IsNullOrWhiteSpace(filter.DocumentType))
        {
            whereClauses.Add("DocumentType = @DocumentType");
            parameters.Add(new SqlParameter("@DocumentType", filter.DocumentType));
        }

        if (filter.QuantityFrom.HasValue)
        {
            whereClauses.Add("Quantity >= @QuantityFrom");
            parameters.Add(new SqlParameter("@QuantityFrom", filter.QuantityFrom.Value));
        }
        if (filter.QuantityTo.HasValue)
        {
            whereClauses.Add("Quantity <= @QuantityTo");
            parameters.Add(new SqlParameter("@QuantityTo", filter.QuantityTo.Value));
        }
        if (filter.WeightFrom.HasValue)
        {
            whereClauses.Add("Weight >= @WeightFrom");
            parameters.Add(new SqlParameter("@WeightFrom", filter.WeightFrom.Value));
        }
        if (filter.WeightTo.HasValue)
        {
            whereClauses.Add("Weight <= @WeightTo");
            parameters.Add(new SqlParameter("@WeightTo", filter.WeightTo.Value));
        }

        // A false value counts null prices and non-positive prices as unpriced. A true value
        // requires a price strictly above zero.
        if (filter.HasPrice.HasValue)
        {
            if (filter.HasPrice.Value)
            {
                whereClauses.Add("CurrentPrice > 0");
            }
            else
            {
                whereClauses.Add("(CurrentPrice IS NULL OR CurrentPrice <= 0)");
            }
        }

        // All conditions are combined with AND and refer to the union's column aliases. They are
        // applied outside the union, so each condition filters both invoice and dispatch rows.
        string whereSqlFilter = whereClauses.Any() ? " WHERE " + string.Join(" AND ", whereClauses) : "";

        string sortColumn;
        string sortDir;
        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The client's sort name is mapped through a fixed whitelist to a column name, and
            // unknown names fall back to [Date]. Only the mapped text is placed into the ORDER BY.
            sortColumn = filter.SortBy.ToLower() switch
            {
                "documenttype" => "DocumentType",
                "date" => "[Date]",
                "receptiondate" => "ReceptionDate",
                "cargodate" => "CargoDate",
                "documentcode" => "DocumentCode",
                "customername" => "CustomerName",
                "productname" => "ProductName",
                "shippername" => "ShipperName",
                "title" => "Title",
                "quantity" => "Quantity",
                "weight" => "Weight",
                "currentprice" => "CurrentPrice",
                _ => "[Date]"
            };
            // SortDescending is read only when SortBy is given. Without SortBy, the order is
            // always newest date first.
            sortDir = filter.SortDescending ? "DESC" : "ASC";
        }
        else
        {
            sortColumn = "[Date]";
            sortDir = "DESC";
        }

        var orderByClause = $" ORDER BY {sortColumn} {sortDir} ";

        // The totals query uses the same filters but no paging. TotalCount, TotalQuantity and
        // TotalWeight therefore cover every matching row, not just the page. ISNULL turns the sums
        // of an empty set into 0.
        var aggSql = "SELECT COUNT(*) AS TotalCount, ISNULL(SUM(Quantity), 0) AS TotalQuantity, ISNULL(SUM(Weight), 0) AS TotalWeight FROM (" + baseSelect + ") AS Base " + whereSqlFilter;
        
        // Non-positive inputs fall back to page 1 and a page size of 100.
        var page = filter.Page > 0 ? filter.Page : 1;
        var pageSize = filter.PageSize > 0 ? filter.PageSize : 100;
        // For example, page 3 with size 50 gives skip 100 and SkipPlusTake 150, so RowNum 101
        // through 150 are returned.
        var skip = (page - 1) * pageSize;
        
        parameters.Add(new SqlParameter("@Skip", skip));
        parameters.Add(new SqlParameter("@SkipPlusTake", skip + pageSize));

        // ROW_NUMBER is computed over the sorted filtered rows, and the outer WHERE keeps one
        // window of them.
        var pagedSql = $@"
            WITH BaseQuery AS ({baseSelect}),
                 FilteredQuery AS (SELECT * FROM BaseQuery {whereSqlFilter}),
                 PagedQuery AS (
                     SELECT *, ROW_NUMBER() OVER({orderByClause}) AS RowNum 
                     FROM FilteredQuery
                 )
            SELECT * FROM PagedQuery WHERE RowNum > @Skip AND RowNum <= @SkipPlusTake
        ";

        // Fresh SqlParameter objects are built for the EF query, with null values mapped to
        // DBNull.
        var pagedParams = parameters.Select(p => new SqlParameter(p.ParameterName, p.Value ?? DBNull.Value)).ToArray();

        int totalCount = 0;
        decimal totalQuantity = 0;
        decimal totalWeight = 0;

        var dbConnection = _dbContext.Database.GetDbConnection();
        // The connection is shared with the DbContext. It is opened only if it was closed and is
        // closed only in that case, so a connection EF already holds open is left open.
        var wasClosedAgg = dbConnection.State == System.Data.ConnectionState.Closed;
        try
        {
            if (wasClosedAgg) await dbConnection.OpenAsync(ct);

            var dynamicParams = new DynamicParameters();
            foreach (var param in parameters)
            {
                // The totals SQL has no paging, so the two paging parameters are left out of the
                // Dapper parameter set.
                if (param.ParameterName == "@Skip" || param.ParameterName == "@SkipPlusTake")
                    continue;
                dynamicParams.Add(param.ParameterName, param.Value ?? DBNull.Value);
            }

            // The totals query returns a single row. A null result leaves all three totals at 0.
            var dapperAggResult = await dbConnection.QueryFirstOrDefaultAsync<dynamic>(aggSql, dynamicParams);
            if (dapperAggResult != null)
            {
                // These casts rely on the SQL types: COUNT(*) yields int, and the ISNULL-wrapped
                // sums arrive as decimal.
                totalCount = (int)dapperAggResult.TotalCount;
                totalQuantity = (decimal)dapperAggResult.TotalQuantity;
                totalWeight = (decimal)dapperAggResult.TotalWeight;
            }
        }
        finally
        {
            if (wasClosedAgg) await dbConnection.CloseAsync();
        }

        // The page is fetched with a second round trip after the totals, using the same filtered
        // union.
        var pagedData = await _dbContext.Database.SqlQueryRaw<CustomerPricingItemDto>(pagedSql, pagedParams).ToListAsync(ct);

        await ApplyGradingsToCustomerPricingItemsAsync(pagedData, ct);

        // Page and PageSize echo the caller's raw values, while skip and take were computed from
        // the defaulted values.
        return new CustomerPricingPagedResultDto
        {
            Data = pagedData,
            TotalCount = totalCount,
            TotalQuantity = totalQuantity,
            TotalWeight = totalWeight,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }
}
