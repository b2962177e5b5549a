/*
 * Manages warehouse inbound receipts through EF Core. It creates receipts with a generated daily
 * code and the resolved current location, and lists them with filtering, sorting and paging. It
 * also edits and deletes receipts while protecting consumed stock, and lists open item lots. Each
 * item keeps a Quantity and a RemainQuantity that start equal, and the gap between them is stock
 * already consumed, which blocks item removal and limits how far a quantity can shrink. Create and
 * update take the receipt's SourceId from the first item's default source. Update and delete queue
 * legacy deletions for removed items in the same SaveChanges call.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Warehouse;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public class WarehouseInboundService : IWarehouseInboundService
{
    private readonly TradingDbContext _dbContext;
    private readonly Quanobex.Trading.Application.Interfaces.ITradingLocationResolver _locationResolver;
    private readonly Microsoft.Extensions.Logging.ILogger<WarehouseInboundService> _logger;
    private readonly Quanobex.Trading.Application.Interfaces.ITradingSettingsService _settingsService;


    public WarehouseInboundService(TradingDbContext dbContext, Quanobex.Trading.Application.Interfaces.ITradingLocationResolver locationResolver, Microsoft.Extensions.Logging.ILogger<WarehouseInboundService> logger, Quanobex.Trading.Application.Interfaces.ITradingSettingsService settingsService)
    { _dbContext = dbContext; _locationResolver = locationResolver; _logger = logger; _settingsService = settingsService; }

    /// <summary>
    /// Reads the configured digit count on every call, so a settings change affects the next code
    /// produced. IgnoreQueryFilters makes rows hidden by the context's global query filters still
    /// count when the next code is computed.
    /// </summary>
    private async Task<string> GenerateInboundCodeAsync(CancellationToken ct)
    {
        var settings = await _settingsService.GetWarehouseInboundSettingsAsync(ct);
        int digits = settings.CodeDigits;
        
        return await _dbContext.WarehouseInbounds
            .IgnoreQueryFilters() 
            .Select(x => x.InboundCode)
            .GenerateNextDailyCodeAsync(8, digits, ct);
    }

    public async Task<object> CreateAsync(CreateWarehouseInboundDto input, CancellationToken ct = default)
    {
        // Normalizes free text with ToPersianString before storing it; this overwrites the
        // caller's DTO fields in place.
        input.DriverName = input.DriverName?.ToPersianString();
        input.Description = input.Description?.ToPersianString();
        
        int? autoSourceId = null;
        // Only the first item decides the source. An empty Items list, or an item id that
        // FindAsync does not find, leaves SourceId null.
        var firstItemDto = input.Items.FirstOrDefault();
        if (firstItemDto != null) 
        {
            var itemInfo = await _dbContext.WarehouseItems.FindAsync(new object[] { firstItemDto.WarehouseItemId }, ct);
            autoSourceId = itemInfo?.DefaultSourceId;
        }

        // New items start fully available (RemainQuantity equals Quantity) and open, and
        // IsSyncedToLegacy starts false.
        var inbound = new WarehouseInbound
        {
            LocationId = await _locationResolver.ResolveCurrentLocationIdAsync(ct),
            InboundCode = await GenerateInboundCodeAsync(ct),
            SourceId = autoSourceId,
            DriverName = input.DriverName,
            VehiclePlate = input.VehiclePlate,
            Description = input.Description,
            DocumentUrls = input.DocumentUrls ?? new List<string>(),
            IsSyncedToLegacy = false,
            Items = input.Items.Select(i => new WarehouseInboundItem
            {
                WarehouseItemId = i.WarehouseItemId,
                Quantity      = i.Quantity,
                RemainQuantity= i.Quantity,
                PurchasePrice  = i.PurchasePrice,
                DefaultSalePrice = i.DefaultSalePrice,
                IsClosed      = false
            }).ToList()
        };

        _dbContext.WarehouseInbounds.Add(inbound);
        // One SaveChanges call inserts the header and all its items together, after which the
        // generated Id is available for the returned anonymous object.
        await _dbContext.SaveChangesAsync(ct);
        return new { inbound.Id, inbound.InboundCode };
    }

    public async Task<PagedResultDto<WarehouseInboundListDto>> GetPagedListAsync(WarehouseInboundFilterDto filter, CancellationToken ct = default)
    {
        var query = _dbContext.WarehouseInbounds.AsQueryable().AsNoTracking();

        // Dashes are stripped on both sides, so the match ignores them: a filter of "ab-c" becomes
        // "abc" and matches a stored "x-ab-c1" once it is reduced to "xabc1".
        if (!string.IsNullOrWhiteSpace(filter.InboundCode)) query = query.Where(x => x.InboundCode.Replace("-", "").Contains(filter.InboundCode.Replace("-", "")));
        if (filter.SourceId.HasValue)    query = query.Where(x => x.SourceId == filter.SourceId.Value);
        if (filter.CreatedAtFrom.HasValue) query = query.Where(x => x.CreatedAt >= filter.CreatedAtFrom);
        if (filter.CreatedAtTo.HasValue)   query = query.Where(x => x.CreatedAt <= filter.CreatedAtTo);
        if (filter.IsClosed.HasValue)
        {
            // All() is true for an inbound with no items, so such a receipt counts as closed here
            // and never matches the open branch.
            if (filter.IsClosed.Value) query = query.Where(x => x.Items.All(i => i.IsClosed));
            else query = query.Where(x => x.Items.Any(i => !i.IsClosed));
        }
        if (filter.ItemIds != null && filter.ItemIds.Any())
            query = query.Where(x => x.Items.Any(i => filter.ItemIds.Contains(i.WarehouseItemId)));

        // Keys are compared in lower case. "sourceid" sorts by source title, and "itemid" sorts by
        // the first item's product title. Any other key falls back to CreatedAt while still
        // honouring SortDescending, and no key at all gives newest first.
        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            query = filter.SortBy.ToLower() switch
            {
                "inboundcode"  => filter.SortDescending ? query.OrderByDescending(x => x.InboundCode) : query.OrderBy(x => x.InboundCode),
                "sourceid"     => filter.SortDescending ? query.OrderByDescending(x => x.Source!.Title) : query.OrderBy(x => x.Source!.Title),
                "itemid"       => filter.SortDescending ? query.OrderByDescending(x => x.Items.FirstOrDefault()!.WarehouseItem!.Title) : query.OrderBy(x => x.Items.FirstOrDefault()!.WarehouseItem!.Title),
                "createdat"    => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt),
                _              => filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt)
            };
        }
        else query = query.OrderByDescending(x => x.CreatedAt);

        // Every matching Id is loaded and paging happens in memory, so TotalCount is the full
        // match count. Pages are 1-based: Page 3 with PageSize 20 skips 40 ids.
        var allIds = await query.Select(x => x.Id).ToListAsync(ct);
        var pagedIds = allIds.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();
        
        // A page past the end returns only the count and paging values, without setting Data.
        if (!pagedIds.Any()) return new PagedResultDto<WarehouseInboundListDto> { TotalCount = allIds.Count, Page = filter.Page, PageSize = filter.PageSize };

        // The second query loads the full graph for just the page ids. It does not keep the sort
        // order, so the Join below walks pagedIds to restore it.
        var items = await _dbContext.WarehouseInbounds
            .Include(x => x.Source).Include(x => x.Items)
            .ThenInclude(i => i.WarehouseItem)
            .Where(x => pagedIds.Contains(x.Id))
            .ToListAsync(ct);

        var dtos = pagedIds.Join(items, id => id, r => r.Id, (id, x) =>
        {
            // The first item stands for the whole receipt in the title columns. Closed status and
            // totals are computed over all items, the same way as the IsClosed filter.
            var firstItem = x.Items.FirstOrDefault();
            return new WarehouseInboundListDto
            {
                Id             = x.Id,
                InboundCode    = x.InboundCode,
                SourceName     = x.Source?.Title ?? "",
                SourceLegacyId = x.Source?.LegacyPersonId ?? 0,
                ItemTitle      = firstItem?.WarehouseItem?.Title ?? "",
                ItemLegacyId   = firstItem?.WarehouseItem?.LegacyId ?? 0,
                CreatedAt      = x.CreatedAt,
                IsClosed       = x.Items.All(i => i.IsClosed),
                TotalQuantity  = x.Items.Sum(i => i.Quantity),
                TotalRemainQuantity = x.Items.Sum(i => i.RemainQuantity),
                HasDocuments   = x.DocumentUrls != null && x.DocumentUrls.Any()
            };
        }).ToList();

        return new PagedResultDto<WarehouseInboundListDto> { Data = dtos, TotalCount = allIds.Count, Page = filter.Page, PageSize = filter.PageSize };
    }

    public async Task<WarehouseInboundDetailDto> GetByIdAsync(int id, CancellationToken ct = default)
    {
        // A missing id throws a plain Exception. Only Items are loaded because the detail view
        // does not use Source.
        var x = await _dbContext.WarehouseInbounds
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new Exception("ورودی یافت نشد.");

        return new WarehouseInboundDetailDto
        {
            Id          = x.Id,
            LocationId  = x.LocationId,
            InboundCode = x.InboundCode,
            CreatedAt   = x.CreatedAt,
            DriverName  = x.DriverName,
            VehiclePlate= x.VehiclePlate,
            Description = x.Description,
            DocumentUrls= x.DocumentUrls ?? new List<string>(),
            Items       = x.Items.Select(i => new CreateWarehouseInboundItemDto
            {
                Id              = i.Id,
                WarehouseItemId = i.WarehouseItemId,
                Quantity        = i.Quantity,
                PurchasePrice   = i.PurchasePrice,
                DefaultSalePrice= i.DefaultSalePrice
            }).ToList()
        };
    }

    public async Task UpdateAsync(int id, CreateWarehouseInboundDto input, CancellationToken ct = default)
    {
        input.DriverName  = input.DriverName?.ToPersianString();
        input.Description = input.Description?.ToPersianString();

        var inbound = await _dbContext.WarehouseInbounds
            .Include(x => x.Items)
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new Exception("ورودی یافت نشد.");

        // Same source rule as creation, but an empty item list here leaves the current SourceId
        // unchanged instead of clearing it.
        var firstItemDto = input.Items.FirstOrDefault();
        if (firstItemDto != null)
        {
            var itemInfo = await _dbContext.WarehouseItems.FindAsync(new object[] { firstItemDto.WarehouseItemId }, ct);
            inbound.SourceId = itemInfo?.DefaultSourceId;
        }

        inbound.DriverName   = input.DriverName;
        inbound.VehiclePlate = input.VehiclePlate;
        inbound.Description  = input.Description;
        inbound.DocumentUrls = input.DocumentUrls ?? new List<string>();
        // Every edit marks the receipt as not synced to legacy.
        inbound.IsSyncedToLegacy = false;

        // Input items with a positive Id are treated as kept, and any stored item whose Id is not
        // listed is removed below.
        var existingItemIds = input.Items
            .Where(i => i.Id > 0)
            .Select(i => i.Id)
            .ToList();

        // ToList copies the selection first because Remove changes the tracked collection during
        // the loop. A consumed item throws before SaveChanges, so none of this method's staged
        // changes are saved.
        foreach (var item in inbound.Items.Where(i => !existingItemIds.Contains(i.Id)).ToList())
        {
            if (item.Quantity != item.RemainQuantity)
                throw new Exception("کالاهایی که مصرف شده‌اند قابل حذف نیستند.");

            // Removed items that were already pushed to legacy leave a queue row, so the legacy
            // record can be deleted later.
            if (item.LegacyBarnamehId is int lbId && lbId > 0)
            {
                _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue
                {
                    EntityType = "Barnameh",
                    LegacyId   = lbId
                });
            }

            _dbContext.Remove(item);
        }

        foreach (var dto in input.Items)
        {
            // An Id that matches no item of this receipt falls through to the new-item branch.
            var existing = dto.Id > 0 ? inbound.Items.FirstOrDefault(i => i.Id == dto.Id) : null;
            if (existing != null)
            {
                // The consumed amount is preserved. For example, with Quantity 10 and
                // RemainQuantity 4, a new quantity of 8 gives a delta of -2 and a remain of 2. A
                // new quantity of 5 would give -1 and throw, and 6 gives a remain of 0, which
                // closes the item.
                var delta = dto.Quantity - existing.Quantity;

                if (existing.RemainQuantity + delta < 0)
                    throw new Exception("مقدار جدید کمتر از مقدار مصرف شده است.");

                existing.Quantity         = dto.Quantity;
                existing.RemainQuantity  += delta;
                existing.PurchasePrice    = dto.PurchasePrice;
                existing.DefaultSalePrice = dto.DefaultSalePrice;
                existing.IsClosed         = existing.RemainQuantity <= 0;
            }
            else
            {
                inbound.Items.Add(new WarehouseInboundItem
                {
                    WarehouseItemId  = dto.WarehouseItemId,
                    Quantity         = dto.Quantity,
                    RemainQuantity   = dto.Quantity,
                    PurchasePrice    = dto.PurchasePrice,
                    DefaultSalePrice = dto.DefaultSalePrice,
                    IsClosed         = false
                });
            }
        }

        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // An unknown id is ignored silently rather than throwing.
        var inbound = await _dbContext.WarehouseInbounds.Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (inbound is not null)
        {
            // Any consumption on any item blocks deletion of the whole receipt.
            if (inbound.Items.Any(i => i.Quantity != i.RemainQuantity)) throw new Exception("به دلیل مصرف بخشی از این محموله در خروج انبار، امکان حذف آن وجود ندارد.");
            
            foreach (var item in inbound.Items)
            {
                // Each item already linked to a legacy record gets a delete-queue row, saved
                // together with the removal.
                if (item.LegacyBarnamehId is int lbId && lbId > 0)
                {
                    _dbContext.Set<Quanobex.Shared.Kernel.Domain.SyncDeleteQueue>().Add(new Quanobex.Shared.Kernel.Domain.SyncDeleteQueue
                    {
                        EntityType = "Barnameh",
                        LegacyId   = lbId
                    });
                }
            }

            _dbContext.WarehouseInbounds.Remove(inbound);
            await _dbContext.SaveChangesAsync(ct);
        }
    }

    public async Task UpdateDocumentsAsync(int id, List<string> documentUrls, CancellationToken ct = default)
    {
        // Replaces the whole document list; null clears it. No other field, sync flag included, is
        // touched.
        var inbound = await _dbContext.WarehouseInbounds.FirstOrDefaultAsync(x => x.Id == id, ct) ?? throw new Exception("رسید یافت نشد.");
        inbound.DocumentUrls = documentUrls ?? new List<string>();
        await _dbContext.SaveChangesAsync(ct);
    }

    public async Task<List<AvailableWarehouseInboundItemDto>> GetAvailableItemsAsync(int? warehouseItemId = null, CancellationToken ct = default)
    {
        // Flattens items across all receipts and keeps only open lots that still have stock left.
        var query = _dbContext.WarehouseInbounds
            .SelectMany(w => w.Items)
            .Include(i => i.WarehouseInbound).ThenInclude(w => w.Source)
            .Include(i => i.WarehouseItem)
            .Where(i => !i.IsClosed && i.RemainQuantity > 0);

        if (warehouseItemId.HasValue) query = query.Where(i => i.WarehouseItemId == warehouseItemId.Value);

        // Orders by the parent receipt's creation time ascending, so the oldest lots come first. A
        // missing source is projected as an empty name.
        return await query.OrderBy(i => i.WarehouseInbound.CreatedAt).Select(i => new AvailableWarehouseInboundItemDto
        {
            InboundItemId    = i.Id,
            WarehouseItemId  = i.WarehouseItemId,
            ItemTitle        = i.WarehouseItem.Title,
            UnitName         = i.WarehouseItem.UnitName,
            SourceName       = i.WarehouseInbound.Source != null ? i.WarehouseInbound.Source.Title : "",
            InboundCode      = i.WarehouseInbound.InboundCode,
            CreatedAt        = i.WarehouseInbound.CreatedAt,
            RemainQuantity   = i.RemainQuantity,
            DefaultSalePrice = i.DefaultSalePrice
        }).ToListAsync(ct);
    }
}
