/*
 * Handles the listing, detail and automatic expiry of location transfers using the shared database
 * context. CancelExpiredDraftsAsync finds drafts whose expiry time has passed and returns their
 * sent amounts to the cargo items. It then re-evaluates the affected manifests, cancels the
 * drafts, saves once and broadcasts a notification. GetPagedListAsync filters and sorts transfers,
 * fetches every matching id, cuts the page in memory, then loads just those rows and maps them in
 * sorted order. GetByIdAsync loads one non-deleted transfer with its driver, vehicle and items,
 * and builds a detail DTO.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.DTOs.LocationTransfers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LocationTransferService : ILocationTransferService
{
    /// <summary>
    /// The expiry check is inclusive, so a draft whose ExpireAt equals the current
    /// TrueAppTime.TehranTime is canceled.
    /// </summary>
    public async Task CancelExpiredDraftsAsync(CancellationToken ct = default)
    {
        var now = TrueAppTime.TehranTime;
        // The include chain runs through each manifest's receptions and their items, so these are
        // already loaded in the tracked context when ReEvaluateStatus is called. AsSplitQuery
        // issues separate queries instead of one wide join.
        var expiredTransfers = await _dbContext.LocationTransfers
            .Include(t => t.Items)
                .ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Manifest)
                            .ThenInclude(m => m.Receptions)
                                .ThenInclude(r => r.Items)
            .Where(t => t.Status == LocationTransferStatus.Draft && t.ExpireAt != null && t.ExpireAt <= now)
            .AsSplitQuery()
            .ToListAsync(ct);

        // With nothing expired, the method returns before saving or notifying.
        if (!expiredTransfers.Any()) return;

        foreach (var transfer in expiredTransfers)
        {
            foreach (var item in transfer.Items)
            {
                // Items without a loaded cargo item are skipped, but their transfer is still
                // canceled below.
                if (item.CargoItem != null)
                {
                    // Sending 3 units and 120 weight from an item adds 3 and 120 back to its cargo
                    // item's inventory.
                    item.CargoItem.IncreaseInventory(item.SentQuantity, item.SentWeight);
                    item.CargoItem.CargoReception?.Manifest?.ReEvaluateStatus();
                }
            }
            transfer.Status = LocationTransferStatus.Canceled;
        }

        // A single save commits restored inventory, manifest statuses and cancellations together,
        // and the notification goes out only after it succeeds.
        await _dbContext.SaveChangesAsync(ct);
        await _appNotificationService.SendToAllAsync("InventoryUpdated", "LocationTransferDraftExpired");
    }

    public async Task<PagedResultDto<LocationTransferListDto>> GetPagedListAsync(LocationTransferFilterDto filter, CancellationToken ct = default)
    {
        var myLocations = _currentUserService.ActiveLocationIds;
        var query = _dbContext.LocationTransfers.AsNoTracking().AsQueryable();
        var isMultiLocEnabled = await _settingService.GetValueAsync<bool>("System.EnableMultiLocationUi", false, ct);

        // The direction filters apply only when the multi-location setting is on and the active
        // location list lacks -1. Otherwise IsIncomingOnly and IsOutgoingOnly are ignored, and if
        // both are true, incoming wins.
        if (isMultiLocEnabled && !myLocations.Contains(-1))
        {
            if (filter.IsIncomingOnly == true)
                query = query.Where(x => myLocations.Contains(x.DestinationLocationId));
            else if (filter.IsOutgoingOnly == true)
                query = query.Where(x => myLocations.Contains(x.SourceLocationId));
        }

        // Dashes are removed on both sides, so a filter of "AB-12" matches a stored code "AB12-5".
        if (!string.IsNullOrWhiteSpace(filter.TransferCode))
            query = query.Where(x => x.TransferCode.Replace("-", "").Contains(filter.TransferCode.Replace("-", "")));

        if (filter.SourceLocationIds != null && filter.SourceLocationIds.Any())
            query = query.Where(x => filter.SourceLocationIds.Contains(x.SourceLocationId));

        if (filter.DestinationLocationIds != null && filter.DestinationLocationIds.Any())
            query = query.Where(x => filter.DestinationLocationIds.Contains(x.DestinationLocationId));

        if (filter.DriverId.HasValue)
            query = query.Where(x => x.DriverId == filter.DriverId.Value);

        // Both date bounds are inclusive against CreatedAt.
        if (filter.DateFrom.HasValue)
            query = query.Where(x => x.CreatedAt >= filter.DateFrom.Value);

        if (filter.DateTo.HasValue)
            query = query.Where(x => x.CreatedAt <= filter.DateTo.Value);

        if (filter.Statuses != null && filter.Statuses.Any())
        {
            var statusEnums = filter.Statuses.Select(s => (LocationTransferStatus)s).ToList();
            query = query.Where(x => statusEnums.Contains(x.Status));
        }

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The sort key is compared in lowercase, and unknown keys fall back to CreatedAt in
            // the requested direction. "transfertype" orders by the incoming flag, so ascending
            // puts outgoing (false) first.
            query = filter.SortBy.ToLower() switch
            {
                "transfercode" => filter.SortDescending ? query.OrderByDescending(x => x.TransferCode) : query.OrderBy(x => x.TransferCode),
                "sourcelocationid" => filter.SortDescending ? query.OrderByDescending(x => x.SourceLocationId) : query.OrderBy(x => x.SourceLocationId),
                "destinationlocationid" => filter.SortDescending ? query.OrderByDescending(x => x.DestinationLocationId) : query.OrderBy(x => x.DestinationLocationId),
                "status" => filter.SortDescending ? query.OrderByDescending(x => x.Status) : query.OrderBy(x => x.Status),
                "transfertype" => filter.SortDescending
                    ? query.OrderByDescending(x => myLocations.Contains(x.DestinationLocationId) && !myLocations.Contains(x.SourceLocationId))
                    : query.OrderBy(x => myLocations.Contains(x.DestinationLocationId) && !myLocations.Contains(x.SourceLocationId)),
                "createdat" => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt),
                _ => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt)
            };
        }
        else
        {
            query = query.OrderByDescending(x => x.CreatedAt);
        }

        // Every matching id is read in sorted order, and TotalCount comes from this list. With
        // Page 3 and PageSize 20, the page skips 40 ids and takes 20.
        var allIds = await query.Select(x => x.Id).ToListAsync(ct);
        var pagedIds = allIds.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        // This query returns rows in database order, not sort order, which is why the join below
        // is needed.
        var transfers = await _dbContext.LocationTransfers
            .Include(x => x.Driver).ThenInclude(d => d.Person)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(ct);

        // Join walks pagedIds as its outer sequence, so the DTOs keep the sorted order. With
        // active locations {2}, a transfer from 4 to 2 is incoming, while one from 2 to 2 is not.
        var items = pagedIds.Join(transfers, id => id, r => r.Id, (id, r) => new LocationTransferListDto
        {
            Id = r.Id,
            TransferCode = r.TransferCode,
            SourceLocationId = r.SourceLocationId,
            DestinationLocationId = r.DestinationLocationId,
            DriverName = r.Driver?.Person?.FullName ?? "-",
            Status = r.Status,
            CreatedAt = r.CreatedAt,
            IsIncoming = isMultiLocEnabled && !myLocations.Contains(-1)
                ? myLocations.Contains(r.DestinationLocationId) && !myLocations.Contains(r.SourceLocationId)
                : false
        }).ToList();

        return new PagedResultDto<LocationTransferListDto>
        {
            Data = items,
            TotalCount = allIds.Count,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }

    public async Task<LocationTransferDetailDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // IgnoreQueryFilters drops the global query filters, so deleted transfers are excluded
        // explicitly in the predicate and deleted items in the mapping.
        var r = await _dbContext.LocationTransfers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Include(x => x.Driver).ThenInclude(d => d.Person)
            .Include(x => x.Vehicle)
            .Include(x => x.Items)
                .ThenInclude(i => i.CargoItem)
                    .ThenInclude(ci => ci.CargoReception)
                        .ThenInclude(cr => cr.Source)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, ct);

        // A missing or deleted id raises a plain Exception rather than returning null.
        if (r == null) throw new Exception("سند یافت نشد.");

        // The available amounts add this transfer's sent amounts back to the cargo item's
        // remainder. A remaining quantity of 5 with 3 sent gives 8. The shipper name falls back
        // from the source title to the temporary shipper name and then to empty.
        return new LocationTransferDetailDto
        {
            Id = r.Id,
            TransferCode = r.TransferCode,
            SourceLocationId = r.SourceLocationId,
            DestinationLocationId = r.DestinationLocationId,
            DriverId = r.DriverId,
            DriverName = r.Driver?.Person?.FullName ?? "",
            VehiclePlate = r.Vehicle?.PlateNumber ?? "",
            VehicleTypeId = r.VehicleTypeId,
            Note = r.Note,
            Status = r.Status,
            CreatedAt = r.CreatedAt,
            FinalizedAt = r.FinalizedAt,
            DraftPrintCount = r.DraftPrintCount,
            FinalPrintCount = r.FinalPrintCount,
            Items = r.Items.Where(i => !i.IsDeleted).Select(i => new LocationTransferDetailItemDto
            {
                Id = i.Id,
                CargoItemId = i.CargoItemId,
                LocationId = i.CargoItem.LocationId,
                ProductName = i.CargoItem.ProductName,
                Title = i.CargoItem.Title ?? "",
                ShipperName = i.CargoItem.CargoReception.Source?.Title ?? i.CargoItem.CargoReception.TemporaryShipperName ?? "",

                InitialQuantity = i.CargoItem.Quantity,
                InitialWeight = i.CargoItem.DisplayWeight,

                SentQuantity = i.SentQuantity,
                SentWeight = i.SentWeight,

                ReceivedQuantity = i.ReceivedQuantity,
                ReceivedWeight = i.ReceivedWeight,

                AvailQuantity = i.CargoItem.RemainQuantity + i.SentQuantity,
                AvailWeight = i.CargoItem.DisplayRemainWeight + i.SentWeight,
                SourceId = i.CargoItem.CargoReception.SourceId ?? 0
            }).ToList()
        };
    }
}
