/*
 * Returns one page of cargo inventory rows, either from a stored print session or from a filtered,
 * sorted query over cargo items. A non-blank print session code takes the first path: the session
 * is looked up and checked for expiry, its JSON list of item ids is read, and those items and
 * their gradings are loaded, kept in the session's order and returned as a single page. Otherwise
 * the filters are chained onto one query and an order is applied. Totals come from a single
 * grouped query, and only the current page's items are loaded in full before both paths hand them
 * to MapToDtoListAsync with their gradings.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoInventoryService : ICargoInventoryService
{
    public async Task<CargoInventoryPagedResultDto> GetPagedListAsync(CargoInventoryFilterDto filter, CancellationToken cancellationToken = default)
    {
        // When a print session code is given, every other filter, the sort and the paging settings
        // are ignored.
        if (!string.IsNullOrWhiteSpace(filter.PrintSessionCode))
        {
            var session = await _dbContext.PrintSessions
                .FirstOrDefaultAsync(x => x.ShortCode == filter.PrintSessionCode && x.EntityType == "CargoPricing", cancellationToken);

            if (session == null)
                throw new Exception("کد وارد شده یافت نشد یا نامعتبر است.");

            var settings = await _settingsService.GetSystemSettingsAsync(cancellationToken);
            // A session stays valid for PrintSessionValidityHours after CreatedAt. For example,
            // one created at 08:00 with a 24-hour setting is rejected once TehranTime passes 08:00
            // the next day.
            if (session.CreatedAt.AddHours(settings.PrintSessionValidityHours) < TrueAppTime.TehranTime)
                throw new Exception($"کد وارد شده منقضی شده است. (اعتبار کدها {settings.PrintSessionValidityHours} ساعت می‌باشد)");

            // A JSON null literal deserializes to null, so it falls back to an empty list.
            var orderedIds = JsonSerializer.Deserialize<List<int>>(session.OrderedIdsJson) ?? new List<int>();

            // An empty id list gives an empty result with page 1 and the caller's PageSize.
            if (!orderedIds.Any())
                return new CargoInventoryPagedResultDto { TotalCount = 0, Page = 1, PageSize = filter.PageSize };

            // Ids in the list with no matching row are simply absent from this list.
            var sessionItems = await _dbContext.CargoItems
                .Include(r => r.CargoReception).ThenInclude(rh => rh.Source)
                .Include(r => r.CargoReception).ThenInclude(rh => rh.Manifest)
                .AsNoTracking()
                .Where(r => orderedIds.Contains(r.Id))
                .ToListAsync(cancellationToken);

            // Gradings are keyed by CargoItemId, so two gradings for the same item make
            // ToDictionaryAsync throw.
            var sessionGradings = await _dbContext.CargoItemGradings
                .Include(g => g.Details).ThenInclude(d => d.Parameter)
                .Where(g => orderedIds.Contains(g.CargoItemId))
                .ToDictionaryAsync(g => g.CargoItemId, cancellationToken);

            // Join walks orderedIds in order, so rows come out in session order. For example, ids
            // [7, 3, 9] with no row 9 yield items 7 and 3, and a repeated id yields its row twice.
            var sessionOrder = orderedIds.Join(sessionItems, 
                id => id, 
                sr => sr.Id, 
                (id, sr) => sr).ToList();

            var sessionDtos = await MapToDtoListAsync(sessionOrder, sessionGradings, cancellationToken);

            // The whole session is one page whose size is the id count, and the totals are summed
            // in memory from the mapped rows.
            return new CargoInventoryPagedResultDto
            {
                Data = sessionDtos,
                TotalCount = orderedIds.Count,
                Page = 1,
                PageSize = orderedIds.Count,
                TotalQuantity = sessionDtos.Sum(x => x.RemainQuantity),
                TotalWeight = sessionDtos.Sum(x => x.RemainWeight),
                TotalLineTotal = sessionDtos.Sum(x => x.LineTotal ?? 0)
            };
        }

        var query = _dbContext.CargoItems
            .AsNoTracking()
            .AsQueryable();

        // The setting is read only for the default sort when no SortBy is given.
        var receptionSettings = await _settingsService.GetCargoReceptionSettingsAsync(cancellationToken);
        var showCargoDate = receptionSettings.ShowCargoDate;

        if (filter.CreatedAtFrom.HasValue)
            query = query.Where(x => x.CargoReception.Manifest.CreatedAt >= filter.CreatedAtFrom.Value);

        if (filter.CreatedAtTo.HasValue)
            query = query.Where(x => x.CargoReception.Manifest.CreatedAt <= filter.CreatedAtTo.Value);

        if (filter.CargoDateFrom.HasValue)
            query = query.Where(x => x.CargoReception.Manifest.CargoDate >= filter.CargoDateFrom.Value);

        if (filter.CargoDateTo.HasValue)
            query = query.Where(x => x.CargoReception.Manifest.CargoDate <= filter.CargoDateTo.Value);

        // ExcludeTransfers is nullable, so null and false both leave transfer manifests in.
        if (filter.ExcludeTransfers == true)
            query = query.Where(x => x.CargoReception.Manifest.LocationTransferId == null);

        if (filter.HasPrice.HasValue)
        {
            // A row counts as priced if it has a positive DefaultPrice or CategoryPricesJson that
            // is not null, not empty and not "{}". The else branch is the exact complement, and a
            // null DefaultPrice counts as unpriced.
            if (filter.HasPrice.Value)
                query = query.Where(x => x.DefaultPrice > 0 
                                         || (x.CategoryPricesJson != null && x.CategoryPricesJson != "" && x.CategoryPricesJson != "{}"));
            else
                query = query.Where(x => (x.DefaultPrice == null || x.DefaultPrice <= 0) 
                                         && (x.CategoryPricesJson == null || x.CategoryPricesJson == "" || x.CategoryPricesJson == "{}"));
        }

        if (filter.HasPurchasePrice.HasValue)
        {
            var pricedContracts = new List<ContractType> { ContractType.Purchase, ContractType.PricedConsignment };
            // "Has purchase price" is any positive UnitPrice, but "no purchase price" is limited
            // to purchase and priced-consignment contracts, so items under other contract types
            // are in neither result.
            if (filter.HasPurchasePrice.Value)
                query = query.Where(x => x.UnitPrice > 0);
            else
                query = query.Where(x => pricedContracts.Contains(x.CargoReception.ContractType) && x.UnitPrice <= 0);
        }

        if (filter.ContractTypes != null && filter.ContractTypes.Any())
        {
            // LocationTransfer is not matched by contract type but by the manifest carrying a
            // LocationTransferId, so it is split out from the other types.
            var includeLocationTransfer = filter.ContractTypes.Contains((int)ContractType.LocationTransfer);
            var standardTypes = filter.ContractTypes
                .Where(c => c != (int)ContractType.LocationTransfer)
                .Select(c => (ContractType)c)
                .ToList();

            // For example, [Purchase, LocationTransfer] returns every transfer plus purchase
            // receptions that are not transfers.
            if (includeLocationTransfer && standardTypes.Any())
            {
                query = query.Where(x => x.CargoReception.Manifest.LocationTransferId != null
                                         || standardTypes.Contains(x.CargoReception.ContractType));
            }
            else if (includeLocationTransfer)
            {
                query = query.Where(x => x.CargoReception.Manifest.LocationTransferId != null);
            }
            else
            {
                // Without LocationTransfer in the list, transfer manifests are excluded even when
                // their contract type is listed.
                query = query.Where(x => x.CargoReception.Manifest.LocationTransferId == null
                                         && standardTypes.Contains(x.CargoReception.ContractType));
            }
        }

        if (filter.Statuses != null && filter.Statuses.Any())
        {
            // Status codes are 1 open, 2 closed and 3 settled, and settled wins over closed. Codes
            // outside 1 to 3 match nothing, so a list of only such codes returns no rows.
            var wantOpen = filter.Statuses.Contains(1);
            var wantClosed = filter.Statuses.Contains(2);
            var wantSettled = filter.Statuses.Contains(3);

            query = query.Where(x =>
                (wantOpen && !x.IsClosed && !x.IsSettledInLegacy) ||
                (wantClosed && x.IsClosed && !x.IsSettledInLegacy) ||
                (wantSettled && x.IsSettledInLegacy));
        }

        if (filter.ProductId.HasValue)
            query = query.Where(x => x.ProductId == filter.ProductId.Value);

        if (filter.LineTotalFrom.HasValue)
            query = query.Where(x => x.LineTotal >= filter.LineTotalFrom.Value);

        if (filter.LineTotalTo.HasValue)
            query = query.Where(x => x.LineTotal <= filter.LineTotalTo.Value);

        if (!string.IsNullOrWhiteSpace(filter.Title))
        {
            query = query.Where(x => x.Title != null && x.Title.Contains(filter.Title));
        }

        if (filter.ShipperId.HasValue)
            query = query.Where(x => x.CargoReception.SourceId == filter.ShipperId.Value);

        if (!string.IsNullOrWhiteSpace(filter.ShipperNameTerm))
        {
            // This matches TemporaryShipperName exactly, not as a substring, and never looks at
            // Source.Title.
            query = query.Where(x => x.CargoReception.TemporaryShipperName == filter.ShipperNameTerm);
        }

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // SortBy is compared in lower case, and unknown values fall back to manifest
            // CreatedAt. Shipper name uses Source.Title when a source exists, else the temporary
            // name. The "isclosed" sort ranks rows 1, 2 and 3 using the same codes as the status
            // filter.
            query = filter.SortBy.ToLower() switch
            {
                "createdat" => filter.SortDescending
                    ? query.OrderByDescending(x => x.CargoReception.Manifest.CreatedAt)
                    : query.OrderBy(x => x.CargoReception.Manifest.CreatedAt),
                "cargodate" => filter.SortDescending
                    ? query.OrderByDescending(x => x.CargoReception.Manifest.CargoDate)
                    : query.OrderBy(x => x.CargoReception.Manifest.CargoDate),
                "productname" => filter.SortDescending
                    ? query.OrderByDescending(x => x.ProductName)
                    : query.OrderBy(x => x.ProductName),
                "title" => filter.SortDescending
                    ? query.OrderByDescending(x => x.Title)
                    : query.OrderBy(x => x.Title),
                "shippername" => filter.SortDescending
                    ? query.OrderByDescending(x => x.CargoReception.Source != null
                        ? x.CargoReception.Source.Title
                        : x.CargoReception.TemporaryShipperName)
                    : query.OrderBy(x => x.CargoReception.Source != null
                        ? x.CargoReception.Source.Title
                        : x.CargoReception.TemporaryShipperName),
                "isclosed" => filter.SortDescending
                    ? query.OrderByDescending(x => x.IsSettledInLegacy ? 3 : (x.IsClosed ? 2 : 1))
                    : query.OrderBy(x => x.IsSettledInLegacy ? 3 : (x.IsClosed ? 2 : 1)),
                "linetotal" => filter.SortDescending
                    ? query.OrderByDescending(x => x.LineTotal)
                    : query.OrderBy(x => x.LineTotal),
                _ => filter.SortDescending
                    ? query.OrderByDescending(x => x.CargoReception.Manifest.CreatedAt)
                    : query.OrderBy(x => x.CargoReception.Manifest.CreatedAt)
            };
        }
        else
        {
            // With no SortBy, the newest rows come first, by cargo date or creation date depending
            // on the reception setting.
            query = showCargoDate
                ? query.OrderByDescending(x => x.CargoReception.Manifest.CargoDate)
                : query.OrderByDescending(x => x.CargoReception.Manifest.CreatedAt);
        }

        // The cast holds because both branches above always end in an OrderBy call. Id breaks ties
        // so equal keys keep a stable order between pages.
        query = ((IOrderedQueryable<CargoItem>)query).ThenBy(x => x.Id);

        // Grouping on a constant folds all filtered rows into one group, so the count and three
        // sums come back in one round trip. An empty set has no group, so the result is null.
        var aggregateResult = await query
            .GroupBy(x => 1)
            .Select(g => new
            {
                TotalCount = g.Count(),
                TotalQty = g.Sum(x => x.RemainQuantity),
                TotalWgt = g.Sum(x => x.RemainWeight),
                TotalAmt = g.Sum(x => x.LineTotal ?? 0m)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // A null aggregate, meaning no matching rows, becomes zero counts and totals.
        var totalCount = aggregateResult?.TotalCount ?? 0;
        var totalQty = aggregateResult?.TotalQty ?? 0m;
        var totalWgt = aggregateResult?.TotalWgt ?? 0m;
        var totalAmt = aggregateResult?.TotalAmt ?? 0m;

        // Every matching id is fetched in sorted order and paged in memory, with Page starting at
        // 1. For example, Page 3 with PageSize 20 skips 40 ids and takes ids 41 to 60. A
        // non-positive Page gives a negative skip, which Skip treats as zero.
        var allIds = await query.Select(x => x.Id).ToListAsync(cancellationToken);

        var pagedIds = allIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // A page past the end still reports TotalCount, but its data and totals are left at their
        // defaults.
        if (!pagedIds.Any())
            return new CargoInventoryPagedResultDto
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };

        // Only the page's items are reloaded, with reception, source and manifest, for mapping.
        var relationItems = await _dbContext.CargoItems
            .Include(r => r.CargoReception).ThenInclude(rh => rh.Source)
            .Include(r => r.CargoReception).ThenInclude(rh => rh.Manifest)
            .AsNoTracking()
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(cancellationToken);

        var gradings = await _dbContext.CargoItemGradings
            .Include(g => g.Details).ThenInclude(d => d.Parameter)
            .Where(g => pagedIds.Contains(g.CargoItemId))
            .ToDictionaryAsync(g => g.CargoItemId, cancellationToken);

        // The Contains query returns rows in no set order, so joining from pagedIds restores the
        // sorted order.
        var itemsOrder = pagedIds.Join(relationItems, 
            id => id, 
            sr => sr.Id, 
            (id, sr) => sr).ToList();

        var dtos = await MapToDtoListAsync(itemsOrder, gradings, cancellationToken);

        // The totals cover the whole filtered set, not just this page's rows.
        return new CargoInventoryPagedResultDto
        {
            Data = dtos,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize,
            TotalQuantity = totalQty,
            TotalWeight = totalWgt,
            TotalLineTotal = totalAmt
        };
    }
}
