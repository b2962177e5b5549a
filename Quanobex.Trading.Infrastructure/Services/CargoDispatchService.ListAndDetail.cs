/*
 * Reads cargo dispatches for a paged list and for a single detail view. The list query applies the
 * optional filters and a sort, then loads every matching id to get the total count and cut out the
 * requested page in memory. It then loads only that page's rows with customer, driver and vehicle,
 * and maps them to list DTOs in page order. The detail read loads one dispatch with its items and
 * each item's cargo and reception chain, and maps it to a detail DTO. Both reads use no-tracking
 * queries, so the results are not attached to the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.CargoDispatches;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services
{
    public partial class CargoDispatchService : ICargoDispatchService
    {
        /// <summary>
        /// Builds one filtered and sorted query, then makes two database round trips: one to get
        /// all matching ids and one to get the entities for the chosen page.
        /// </summary>
        public async Task<PagedResultDto<CargoDispatchListDto>> GetPagedListAsync(
            CargoDispatchFilterDto filter,
            CancellationToken ct = default)
        {
            // The DispatchCode filter strips hyphens on both sides before the substring test. For
            // example, the filter "12-34" becomes "1234" and matches a stored "A-1234", which is
            // compared as "A1234".
            var query = _dbContext.CargoDispatches
                .AsNoTracking()
                .AsQueryable();

            // Filtering
            if (!string.IsNullOrWhiteSpace(filter.DispatchCode))
                query = query.Where(x => x.DispatchCode.Replace("-", "").Contains(filter.DispatchCode.Replace("-", "")));

            if (filter.CustomerId.HasValue)
                query = query.Where(x => x.CustomerId == filter.CustomerId.Value);

            if (filter.DriverId.HasValue)
                query = query.Where(x => x.DriverId == filter.DriverId.Value);

            // Both date bounds are inclusive. Either bound can be given on its own.
            if (filter.CreatedAtFrom.HasValue)
                query = query.Where(x => x.CreatedAt >= filter.CreatedAtFrom.Value);
            if (filter.CreatedAtTo.HasValue)
                query = query.Where(x => x.CreatedAt <= filter.CreatedAtTo.Value);

            if (filter.Statuses != null && filter.Statuses.Any())
            {
                // Each incoming status value is cast to CargoDispatchStatus. The resulting
                // in-memory list is used as a Contains set against the status column.
                var typeEnums = filter.Statuses.Select(c => (CargoDispatchStatus)c).ToList();
                query = query.Where(c => typeEnums.Contains(c.Status));
            }
            
            if (!string.IsNullOrWhiteSpace(filter.SortBy))
            {
                // The sort key is matched case-insensitively. Keys that sort on customer or driver
                // names sort through navigation properties. Any unrecognised key falls back to
                // sorting by Id.
                query = filter.SortBy.ToLower() switch
                {
                    "dispatchcode" => filter.SortDescending ? query.OrderByDescending(x => x.DispatchCode) : query.OrderBy(x => x.DispatchCode),
                    "customername" => filter.SortDescending ? query.OrderByDescending(x => x.Customer.Person.FullName) : query.OrderBy(x => x.Customer.Person.FullName),
                    "customeralias" => filter.SortDescending ? query.OrderByDescending(x => x.Customer.Alias) : query.OrderBy(x => x.Customer.Alias),
                    "drivername" => filter.SortDescending ? query.OrderByDescending(x => x.Driver.Person.FullName) : query.OrderBy(x => x.Driver.Person.FullName),
                    "status" => filter.SortDescending ? query.OrderByDescending(x => x.Status) : query.OrderBy(x => x.Status),
                    "createdat" => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt),
                    _ => filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id)
                };
            }
            else
            {
                // With no sort key, the list is ordered by CreatedAt, ascending unless
                // SortDescending is set.
                query = filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt);
            }

            // Pagination
            var allIdsForCount = await query.Select(x => x.Id).ToListAsync(ct);
            // The total count is the length of the full id list, so every matching id is loaded
            // into memory before paging.
            var totalCount = allIdsForCount.Count;

            // Paging happens in memory on the ordered id list. With Page 3 and PageSize 20, this
            // skips 40 ids and takes the next 20. A Page of 0 or below gives a negative skip,
            // which skips nothing and returns the first page.
            var pagedIds = allIdsForCount
                .Skip((filter.Page - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToList();

            // When the page is empty, no second query runs. Data is left at the DTO's default, but
            // the true TotalCount is still returned.
            if (!pagedIds.Any())
            {
                return new PagedResultDto<CargoDispatchListDto>
                {
                    TotalCount = totalCount,
                    Page = filter.Page,
                    PageSize = filter.PageSize
                };
            }

            // The id filter returns rows in whatever order the database chooses, which is why the
            // join below restores the id order. When customer or driver data is missing, the
            // mapping uses fixed placeholder text and 0 for the legacy ids.
            var pagedEntities = await _dbContext.CargoDispatches
                .AsNoTracking()
                .Include(x => x.Customer).ThenInclude(c => c.Person)
                .Include(x => x.Driver).ThenInclude(d => d.Person)
                .Include(x => x.Vehicle)
                .Where(x => pagedIds.Contains(x.Id))
                .ToListAsync(ct);

            // Keep the order of the paged ids
            var pagedData = pagedIds
                .Join(
                    pagedEntities,
                    id => id,
                    r => r.Id,
                    (id, r) => r)
                .ToList()
                .Select(x => new CargoDispatchListDto
                {
                    Id = x.Id,
                    DispatchCode = x.DispatchCode,
                    CustomerLegacyId = x.Customer?.Person?.LegacyId ?? 0,
                    CustomerName = x.Customer?.Person?.FullName ?? "نامشخص",
                    CustomerAlias = x.Customer?.Alias ?? "",
                    DriverLegacyId = x.Driver?.Person?.LegacyId ?? 0,
                    DriverName = x.Driver?.Person?.FullName ?? "-",
                    VehiclePlate = x.Vehicle?.PlateNumber,
                    Status = x.Status,
                    CreatedAt = x.CreatedAt
                }).ToList();
                
            // Page and PageSize echo the request as given, even when the page lies past the last
            // row.
            return new PagedResultDto<CargoDispatchListDto>
            {
                Data = pagedData,
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        /// <summary>
        /// Returns a fully populated detail DTO. A missing id never yields null; it throws instead.
        /// </summary>
        public async Task<CargoDispatchDetailDto> GetByIdAsync(int id, CancellationToken ct = default)
        {
            // Split query loading keeps the several include chains from becoming one large joined
            // result. Both Items chains share the CargoItem to CargoReception path. One branches
            // to the manifest driver's person and the other to the source.
            var x = await _dbContext.CargoDispatches
                .AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.Customer).ThenInclude(c => c.Person)
                .Include(x => x.Driver).ThenInclude(d => d.Person)
                .Include(x => x.Vehicle)
                .Include(x => x.Items).ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
                            .ThenInclude(m => m.Driver).ThenInclude(d => d.Person)
                .Include(x => x.Items).ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Source)
                .FirstOrDefaultAsync(x => x.Id == id, ct);

            // The exception is a plain Exception with a fixed message, so callers cannot tell it
            // apart from other failures by its type.
            if (x == null)
                throw new Exception("حواله یافت نشد.");

            // A null WaybillUrls becomes an empty list. Soft-deleted items are filtered out in
            // memory and sorted by Id. A null SourceId maps to 0. ShipperName falls back from the
            // source title to the temporary shipper name and then to an empty string. Available
            // amounts add this line's request back to the remaining stock: a remaining quantity of
            // 5 with 3 requested shows 8 available.
            return new CargoDispatchDetailDto
            {
                Id = x.Id,
                LocationId = x.LocationId,
                DispatchCode = x.DispatchCode,
                CustomerId = x.CustomerId,
                CustomerName = x.Customer?.Person?.FullName ?? "نامشخص",
                CustomerMobile = x.Customer?.Person?.Mobile,
                CustomerAddress = x.Customer?.Person?.Address,
                Status = x.Status,
                CreatedAt = x.CreatedAt,
                FinalizedAt = x.FinalizedAt,
                DraftPrintCount = x.DraftPrintCount,
                FinalPrintCount = x.FinalPrintCount,
                FreightAmount = x.FreightAmount,
                FreightDescription = x.FreightDescription,
                DriverId = x.DriverId,
                DriverName = x.Driver?.Person?.FullName ?? "",
                VehiclePlate = x.Vehicle?.PlateNumber,
                VehicleTypeId = x.VehicleTypeId,
                WaybillUrls = x.WaybillUrls ?? new List<string>(),
                PalletDetailsJson = x.PalletDetailsJson,
                Items = x.Items
                    .Where(i => !i.IsDeleted)
                    .OrderBy(i => i.Id)
                    .Select(i => new CargoDispatchDetailItemDto
                    {
                        Id = i.Id,
                        CargoItemId = i.CargoItemId,
                        TempCode = i.TempCode,
                        SourceId = i.CargoItem.CargoReception.SourceId ?? 0,
                        ShipperName = i.CargoItem.CargoReception.Source?.Title ?? i.CargoItem.CargoReception.TemporaryShipperName ?? "",
                        ProductName = i.CargoItem.ProductName,
                        Title = i.CargoItem.Title ?? "",
                        CreatedAt = i.CargoItem.CreatedAt,
                        InitialQuantity = i.CargoItem.Quantity,
                        InitialWeight = i.CargoItem.DisplayWeight,
                        RequestedQuantity = i.RequestedQuantity,
                        RequestedWeight = i.RequestedWeight,
                        // The stock this line holds counts as available to it.
                        AvailQuantity = i.CargoItem.RemainQuantity + i.RequestedQuantity,
                        AvailWeight = i.CargoItem.DisplayRemainWeight + i.RequestedWeight,
                        IsAllInventory = i.IsAllInventory,
                        SourceDriverName = i.CargoItem.CargoReception.Manifest?.Driver?.Person?.FullName ?? i.CargoItem.CargoReception.Manifest?.TemporaryDriverName,
                        PalletNumber = i.PalletNumber,
                        IsSettled = i.CargoItem.IsSettledInLegacy
                    }).ToList()
            };
        }
    }
}
