/*
 * Returns a page of cargo items that can still be sold on an invoice, along with the match count
 * and the summed remaining quantity and weight of every match. One filtered and sorted query is
 * built first and used for the count and the totals. If PageSize is positive, the method reads
 * every matching id in sort order, cuts the page in memory, reloads those rows with their related
 * data and restores the order. Otherwise it builds a second query with the same filters, loads all
 * rows and sums them in memory. Each row is then mapped to a DTO.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Services;
using Quanobex.Shared.Kernel;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// The result's Page and PageSize repeat the filter's values. TotalCount, TotalQuantity and
    /// TotalWeight cover every match, not only the returned page.
    /// </summary>
    public async Task<AvailableCargoPagedResultDto> GetAvailableCargoItemsAsync(AvailableCargoFilterDto filter, CancellationToken cancellationToken = default)
    {
        // The system-wide negative-inventory setting is read before the query is built, because
        // its value is captured as a constant inside the stock predicates below. If the setting is
        // missing, it defaults to true. When it is true, the stock predicates let every row
        // through, so HasInventoryOnly filters nothing.
        var allowNegativeSys = await _baseSettingService.GetValueAsync<bool>(
            "SalesInvoice.AllowNegativeInventory",
            defaultValue: true,
            cancellationToken);

        // No-tracking is used because the rows are only read and mapped, never saved.
        var query = _dbContext.CargoItems.AsNoTracking().AsQueryable();

        // Ids in IncludeCargoItemIds are kept even when the item is closed or settled in the
        // legacy system. All other items must be neither.
        if (filter.IncludeCargoItemIds != null && filter.IncludeCargoItemIds.Any())
        {
            query = query.Where(c => (!c.IsClosed && !c.IsSettledInLegacy) || filter.IncludeCargoItemIds.Contains(c.Id));
        }
        else
        {
            query = query.Where(c => !c.IsClosed && !c.IsSettledInLegacy);
        }

        // A null HasInventoryOnly counts as true, so the stock filter is on unless it is turned
        // off explicitly.
        if (filter.HasInventoryOnly ?? true)
        {
            if (filter.IncludeCargoItemIds != null && filter.IncludeCargoItemIds.Any())
            {
                // An item has stock when the measure its control method tracks has a remainder. A
                // weight-controlled item checks RemainWeight, unless its Weight is 0, in which
                // case it checks RemainQuantity. Other items check RemainQuantity, unless Quantity
                // is 0, in which case they check RemainWeight. Example: ControlMethod Weight,
                // Weight 0, RemainQuantity 5 passes. An item without stock is still kept if its id
                // is in the include list, its product allows negative inventory, or the system
                // setting allows it.
                query = query.Where(c => (
                    (c.ControlMethod == InventoryControlMethod.Weight
                        ? (c.Weight > 0 ? c.RemainWeight > 0 : c.RemainQuantity > 0)
                        : (c.Quantity > 0 ? c.RemainQuantity > 0 : c.RemainWeight > 0)) ||
                    filter.IncludeCargoItemIds.Contains(c.Id) ||
                    c.Product.AllowNegativeInventory == true ||
                    allowNegativeSys
                ));
            }
            else
            {
                // This is the same stock test as above, but with no exception for included ids,
                // because the include list is empty here.
                query = query.Where(c => (
                    (c.ControlMethod == InventoryControlMethod.Weight
                        ? (c.Weight > 0 ? c.RemainWeight > 0 : c.RemainQuantity > 0)
                        : (c.Quantity > 0 ? c.RemainQuantity > 0 : c.RemainWeight > 0)) ||
                    c.Product.AllowNegativeInventory == true ||
                    allowNegativeSys
                ));
            }
        }

        // ProductIds and ProductId combine with AND when both are set. A ProductId that is not in
        // ProductIds therefore returns no rows.
        if (filter.ProductIds != null && filter.ProductIds.Any())
        {
            query = query.Where(c => filter.ProductIds.Contains(c.ProductId));
        }

        if (filter.ProductId.HasValue)
        {
            query = query.Where(c => c.ProductId == filter.ProductId.Value);
        }

        // Title is matched as a substring, and rows with a null Title are excluded.
        if (!string.IsNullOrWhiteSpace(filter.Title))
        {
            query = query.Where(c => c.Title != null && c.Title.Contains(filter.Title));
        }

        if (filter.ManifestId.HasValue)
        {
            query = query.Where(c => c.CargoReception.ManifestId == filter.ManifestId.Value);
        }

        // ShipperId is compared against the reception's SourceId. Receptions that only have a
        // temporary shipper name never match.
        if (filter.ShipperId.HasValue)
        {
            query = query.Where(c => c.CargoReception.SourceId == filter.ShipperId.Value);
        }

        if (!string.IsNullOrWhiteSpace(filter.Term))
        {
            // Term is copied into a local so that the expression below captures a plain string
            // rather than the filter object.
            var term = filter.Term;
            // A row matches if the term appears in any one of these: the source title, the full
            // name of the shipper's person, the temporary shipper name, the product name or the
            // item title. The null checks skip links that are absent. ProductName is used without
            // one.
            query = query.Where(c => (c.CargoReception.Source != null && c.CargoReception.Source.Title.Contains(term))
                                  || (c.CargoReception.Source != null && c.CargoReception.Source.Shipper != null && c.CargoReception.Source.Shipper.Person != null && c.CargoReception.Source.Shipper.Person.FullName.Contains(term))
                                  || (c.CargoReception.TemporaryShipperName != null && c.CargoReception.TemporaryShipperName.Contains(term))
                                  || c.ProductName.Contains(term)
                                  || (c.Title != null && c.Title.Contains(term)));
        }

        // Exclusion runs after the include-list checks, so an id that appears in both lists is
        // excluded.
        if (filter.ExcludeCargoItemIds != null && filter.ExcludeCargoItemIds.Any())
        {
            query = query.Where(c => !filter.ExcludeCargoItemIds.Contains(c.Id));
        }

        if (filter.ExcludeLocationId.HasValue)
        {
            query = query.Where(c => c.LocationId != filter.ExcludeLocationId.Value);
        }

        // The reception date range filters on the item's CreatedAt, and both bounds are inclusive.
        if (filter.ReceptionDateFrom.HasValue)
        {
            query = query.Where(c => c.CreatedAt >= filter.ReceptionDateFrom.Value);
        }

        if (filter.ReceptionDateTo.HasValue)
        {
            query = query.Where(c => c.CreatedAt <= filter.ReceptionDateTo.Value);
        }

        // The cargo date range goes through the reception's manifest to its CargoDate. Both bounds
        // are inclusive.
        if (filter.CargoDateFrom.HasValue)
        {
            query = query.Where(c => c.CargoReception.Manifest.CargoDate >= filter.CargoDateFrom.Value);
        }

        if (filter.CargoDateTo.HasValue)
        {
            query = query.Where(c => c.CargoReception.Manifest.CargoDate <= filter.CargoDateTo.Value);
        }

        // Sorting logic
        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // SortBy is matched without regard to case. An unknown value sorts by CreatedAt in the
            // requested direction. An empty SortBy, handled in the else branch, always sorts
            // newest first and ignores SortDescending.
            switch (filter.SortBy.ToLower())
            {
                case "receptiondate":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt);
                    break;
                case "cargodate":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.CargoReception.Manifest.CargoDate) : query.OrderBy(x => x.CargoReception.Manifest.CargoDate);
                    break;
                case "productname":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.ProductName) : query.OrderBy(x => x.ProductName);
                    break;
                case "shippername":
                    // "shippername" orders by SourceId and then by the temporary name, not by the
                    // displayed shipper title. Rows are grouped by shipper but not sorted
                    // alphabetically.
                    query = filter.SortDescending 
                        ? query.OrderByDescending(x => x.CargoReception.SourceId).ThenByDescending(x => x.CargoReception.TemporaryShipperName)
                        : query.OrderBy(x => x.CargoReception.SourceId).ThenBy(x => x.CargoReception.TemporaryShipperName);
                    break;
                case "title":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.Title) : query.OrderBy(x => x.Title);
                    break;
                case "quantity":
                    // The quantity and weight sorts use the stored remaining values. The DTO shows
                    // the display values, which may differ.
                    query = filter.SortDescending ? query.OrderByDescending(x => x.RemainQuantity) : query.OrderBy(x => x.RemainQuantity);
                    break;
                case "weight":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.RemainWeight) : query.OrderBy(x => x.RemainWeight);
                    break;
                default:
                    query = filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt);
                    break;
            }
        }
        else
        {
            query = query.OrderByDescending(c => c.CreatedAt);
        }

        // The count runs against the full filtered query, before any paging. The ordering has no
        // effect on it.
        var totalCount = await query.CountAsync(cancellationToken);

        decimal totalQuantity = 0;
        decimal totalWeight = 0;
        // The aggregate query runs only when there are matches. With zero matches, both totals
        // stay at 0.
        if (totalCount > 0)
        {
            // Grouping by a constant puts every matching row into one group, so both sums come
            // back in a single database round trip. They sum the stored RemainQuantity and
            // RemainWeight, not the display values.
            var aggregate = await query
                .GroupBy(x => 1)
                .Select(g => new { TotalQty = g.Sum(x => x.RemainQuantity), TotalWgt = g.Sum(x => x.RemainWeight) })
                .FirstOrDefaultAsync(cancellationToken);
            if (aggregate != null)
            {
                totalQuantity = aggregate.TotalQty;
                totalWeight = aggregate.TotalWgt;
            }
        }

        List<CargoItem> items;
        // A PageSize of zero or less means no paging. All matches are returned in the else branch.
        if (filter.PageSize > 0)
        {
            // Every matching id is read in sort order, and the page is cut in memory from that
            // list.
            var pagedIds = await query
                .Select(c => c.Id)
                .ToListAsync(cancellationToken);
            
            // Page is 1-based. For example, Page 3 with PageSize 20 skips 40 ids and takes ids 41
            // to 60.
            pagedIds = pagedIds
                .Skip((filter.Page - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToList();

            // A page past the end returns an empty Data list. The count and totals still describe
            // the whole match set.
            if (!pagedIds.Any())
            {
                return new AvailableCargoPagedResultDto
                {
                    Data = new List<AvailableCargoItemDto>(),
                    TotalCount = totalCount,
                    Page = filter.Page,
                    PageSize = filter.PageSize,
                    TotalQuantity = totalQuantity,
                    TotalWeight = totalWeight
                };
            }

            // The page's rows are reloaded with their related data: the product, the source with
            // its shipper person, and the manifest with its driver person. The mapping below reads
            // all of these.
            var pagedQuery = _dbContext.CargoItems
                .AsNoTracking()
                .Include(c => c.Product)
                .Include(c => c.CargoReception).ThenInclude(r => r.Source).ThenInclude(s => s.Shipper).ThenInclude(sh => sh.Person)
                .Include(c => c.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Driver).ThenInclude(d => d.Person);

            // Only the page's ids are loaded here. The database does not have to return them in
            // the order of the list.
            items = await pagedQuery
                .Where(c => pagedIds.Contains(c.Id))
                .ToListAsync(cancellationToken);

            // Joining with pagedIds as the outer sequence restores the sort order from the first
            // query. Any id with no loaded row is dropped.
            items = pagedIds.Join(items, id => id, item => item.Id, (id, item) => item).ToList();
        }
        else
        {
            // The unpaged path rebuilds the query with the related data included and repeats every
            // filter and sort from above. TotalCount still comes from the first query while the
            // rows come from this one, so the two filter sets must stay identical for the count to
            // match Data.
            var fullQuery = _dbContext.CargoItems
                .AsNoTracking()
                .Include(c => c.Product)
                .Include(c => c.CargoReception).ThenInclude(r => r.Source).ThenInclude(s => s.Shipper).ThenInclude(sh => sh.Person)
                .Include(c => c.CargoReception).ThenInclude(r => r.Manifest).ThenInclude(m => m.Driver).ThenInclude(d => d.Person)
                .AsQueryable();

            if (filter.IncludeCargoItemIds != null && filter.IncludeCargoItemIds.Any())
            {
                fullQuery = fullQuery.Where(c => (!c.IsClosed && !c.IsSettledInLegacy) || filter.IncludeCargoItemIds.Contains(c.Id));
            }
            else
            {
                fullQuery = fullQuery.Where(c => !c.IsClosed && !c.IsSettledInLegacy);
            }

            if (filter.HasInventoryOnly ?? true)
            {
                if (filter.IncludeCargoItemIds != null && filter.IncludeCargoItemIds.Any())
                {
                    // This is the same stock test with the include-list exception, applied to the
                    // query that has the related data included.
                    fullQuery = fullQuery.Where(c => (
                        (c.ControlMethod == InventoryControlMethod.Weight
                            ? (c.Weight > 0 ? c.RemainWeight > 0 : c.RemainQuantity > 0)
                            : (c.Quantity > 0 ? c.RemainQuantity > 0 : c.RemainWeight > 0)) ||
                        filter.IncludeCargoItemIds.Contains(c.Id) ||
                        c.Product.AllowNegativeInventory == true ||
                        allowNegativeSys
                    ));
                }
                else
                {
                    fullQuery = fullQuery.Where(c => (
                        (c.ControlMethod == InventoryControlMethod.Weight
                            ? (c.Weight > 0 ? c.RemainWeight > 0 : c.RemainQuantity > 0)
                            : (c.Quantity > 0 ? c.RemainQuantity > 0 : c.RemainWeight > 0)) ||
                        c.Product.AllowNegativeInventory == true ||
                        allowNegativeSys
                    ));
                }
            }

            if (filter.ProductIds != null && filter.ProductIds.Any())
            {
                fullQuery = fullQuery.Where(c => filter.ProductIds.Contains(c.ProductId));
            }

            if (filter.ProductId.HasValue)
            {
                fullQuery = fullQuery.Where(c => c.ProductId == filter.ProductId.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter.Title))
            {
                fullQuery = fullQuery.Where(c => c.Title != null && c.Title.Contains(filter.Title));
            }

            if (filter.ManifestId.HasValue)
            {
                fullQuery = fullQuery.Where(c => c.CargoReception.ManifestId == filter.ManifestId.Value);
            }

            if (filter.ShipperId.HasValue)
            {
                fullQuery = fullQuery.Where(c => c.CargoReception.SourceId == filter.ShipperId.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter.Term))
            {
                var term = filter.Term;
                fullQuery = fullQuery.Where(c => (c.CargoReception.Source != null && c.CargoReception.Source.Title.Contains(term))
                                      || (c.CargoReception.Source != null && c.CargoReception.Source.Shipper != null && c.CargoReception.Source.Shipper.Person != null && c.CargoReception.Source.Shipper.Person.FullName.Contains(term))
                                      || (c.CargoReception.TemporaryShipperName != null && c.CargoReception.TemporaryShipperName.Contains(term))
                                      || c.ProductName.Contains(term)
                                      || (c.Title != null && c.Title.Contains(term)));
            }

            if (filter.ExcludeCargoItemIds != null && filter.ExcludeCargoItemIds.Any())
            {
                fullQuery = fullQuery.Where(c => !filter.ExcludeCargoItemIds.Contains(c.Id));
            }

            if (filter.ExcludeLocationId.HasValue)
            {
                fullQuery = fullQuery.Where(c => c.LocationId != filter.ExcludeLocationId.Value);
            }

            if (filter.ReceptionDateFrom.HasValue)
            {
                fullQuery = fullQuery.Where(c => c.CreatedAt >= filter.ReceptionDateFrom.Value);
            }

            if (filter.ReceptionDateTo.HasValue)
            {
                fullQuery = fullQuery.Where(c => c.CreatedAt <= filter.ReceptionDateTo.Value);
            }

            if (filter.CargoDateFrom.HasValue)
            {
                fullQuery = fullQuery.Where(c =>
                    c.CargoReception.Manifest.CargoDate >= filter.CargoDateFrom.Value);
            }

            if (filter.CargoDateTo.HasValue)
            {
                fullQuery = fullQuery.Where(c =>
                    c.CargoReception.Manifest.CargoDate <= filter.CargoDateTo.Value);
            }

            // This repeats the sort above, so the full list comes back in the same order the paged
            // path would use.
            if (!string.IsNullOrWhiteSpace(filter.SortBy))
            {
                switch (filter.SortBy.ToLower())
                {
                    case "receptiondate":
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.CreatedAt) : fullQuery.OrderBy(x => x.CreatedAt);
                        break;
                    case "cargodate":
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.CargoReception.Manifest.CargoDate) : fullQuery.OrderBy(x => x.CargoReception.Manifest.CargoDate);
                        break;
                    case "productname":
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.ProductName) : fullQuery.OrderBy(x => x.ProductName);
                        break;
                    case "shippername":
                        fullQuery = filter.SortDescending 
                            ? fullQuery.OrderByDescending(x => x.CargoReception.SourceId).ThenByDescending(x => x.CargoReception.TemporaryShipperName)
                            : fullQuery.OrderBy(x => x.CargoReception.SourceId).ThenBy(x => x.CargoReception.TemporaryShipperName);
                        break;
                    case "title":
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.Title) : fullQuery.OrderBy(x => x.Title);
                        break;
                    case "quantity":
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.RemainQuantity) : fullQuery.OrderBy(x => x.RemainQuantity);
                        break;
                    case "weight":
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.RemainWeight) : fullQuery.OrderBy(x => x.RemainWeight);
                        break;
                    default:
                        fullQuery = filter.SortDescending ? fullQuery.OrderByDescending(x => x.CreatedAt) : fullQuery.OrderBy(x => x.CreatedAt);
                        break;
                }
            }
            else
            {
                fullQuery = fullQuery.OrderByDescending(c => c.CreatedAt);
            }

            // Every match is loaded into memory in one query.
            items = await fullQuery.ToListAsync(cancellationToken);
            // The database totals from earlier are replaced with sums over the loaded rows. Both
            // use the stored remaining fields, so they agree when the filters agree.
            if (items.Any())
            {
                totalQuantity = items.Sum(x => x.RemainQuantity);
                totalWeight = items.Sum(x => x.RemainWeight);
            }
        }

        // A row with no source shows the temporary shipper name, or a fixed fallback label if that
        // is also missing. A weight or quantity counts as system-set when its fixed flag is on or
        // the stored value differs from the display value. It is also estimated only while the
        // other measure still has a remainder. AveragePackageWeight is Weight divided by Quantity,
        // rounded to 2 decimals: 125 over 4 gives 31.25, and Quantity 0 gives 0. IsSettled is true
        // if either the item or its manifest is settled in the legacy system.
        var data = items.Select(c => new AvailableCargoItemDto
        {
            CargoItemId = c.Id,
            ProductId = c.ProductId,
            LocationId = c.LocationId,
            ManifestId = c.CargoReception.ManifestId,
            ManifestCode = c.CargoReception.Manifest?.ManifestCode ?? "",
            ProductLegacyId = c.Product?.LegacyId ?? 0,
            ProductName = c.ProductName,
            ShipperLegacyId = c.CargoReception.Source?.LegacyPersonId ?? 0,
            ShipperId = c.CargoReception.SourceId,
            ShipperName = c.CargoReception.Source == null ? (c.CargoReception.TemporaryShipperName ?? "نامشخص") : c.CargoReception.Source.Title,
            Title = c.Title,
            ReceptionDate = c.CreatedAt,
            CargoDate = c.CargoReception.Manifest?.CargoDate,
            Quantity = c.DisplayQuantity,
            Weight = c.DisplayWeight,
            UnitPrice = c.UnitPrice,
            RemainQuantity = c.DisplayRemainQuantity,
            RemainWeight = c.DisplayRemainWeight,
            IsSystemWeight = c.IsSystemFixedWeight || c.Weight != c.DisplayWeight,
            IsEstimatedWeight = (c.IsSystemFixedWeight || c.Weight != c.DisplayWeight) && c.RemainQuantity > 0,
            IsSystemQuantity = c.IsSystemFixedQuantity || c.Quantity != c.DisplayQuantity,
            IsEstimatedQuantity = (c.IsSystemFixedQuantity || c.Quantity != c.DisplayQuantity) && c.RemainWeight > 0,
            CategoryPricesJson = c.CategoryPricesJson,
            MinPrice = c.MinPrice,
            MaxPrice = c.MaxPrice,
            DefaultPrice = c.DefaultPrice,
            AveragePackageWeight = c.Quantity > 0 ? System.Math.Round(c.Weight / c.Quantity, 2) : 0,
            PackagingWeight = c.PackagingWeight ?? 0,
            AllowNegativeInventory = c.Product?.AllowNegativeInventory,
            SourceDriverName = c.CargoReception.Manifest?.Driver?.Person != null 
                ? c.CargoReception.Manifest.Driver.Person.FullName 
                : c.CargoReception.Manifest?.TemporaryDriverName,
            ReceptionDescription = c.CargoReception.Manifest?.Description,
            IsSettled = c.IsSettledInLegacy || (c.CargoReception.Manifest != null && c.CargoReception.Manifest.IsSettledInLegacy),
            ControlMethod = (int)c.ControlMethod
        }).ToList();

        // TotalCount always comes from the count on the first query. The totals come from the
        // database aggregate on the paged path and from the in-memory sums on the unpaged path.
        return new AvailableCargoPagedResultDto
        {
            Data = data,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize,
            TotalQuantity = totalQuantity,
            TotalWeight = totalWeight
        };
    }
}
