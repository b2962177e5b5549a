/*
 * Builds the reception dashboard for the current location: one card per cargo manifest that still
 * has open items, plus a per-product weight total of that day's sales. GetDashboardDataAsync
 * resolves the location first because both queries filter on it. It then loads manifests with
 * their drivers, receptions, sources and items in one split query and shapes them in memory into
 * cards. The sales summary is grouped and summed in the database for the target calendar day. The
 * showAllProducts flag changes the manifest filter and the card contents but not the sales
 * summary.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Dashboards.ReceptionDashboard;
using Quanobex.Trading.Application.DTOs.Dashboards.DispatchDashboard;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

/// <summary>
/// Only reads data; both queries use AsNoTracking, so nothing they load is tracked by the context.
/// </summary>
public class ReceptionDashboardService : IReceptionDashboardService
{
    private readonly TradingDbContext _dbContext;
    private readonly ITradingLocationResolver _locationResolver;

    public ReceptionDashboardService(TradingDbContext dbContext, ITradingLocationResolver locationResolver)
    {
        _dbContext = dbContext;
        _locationResolver = locationResolver;
    }

    /// <summary>
    /// The resolver call and both queries receive the cancellation token. targetDate sets only the
    /// sales window; a manifest becomes a card whatever its cargo date.
    /// </summary>
    public async Task<ReceptionDashboardResultDto> GetDashboardDataAsync(
        DateTime targetDate,
        bool showAllProducts = false,
        CancellationToken ct = default)
    {
        var locationId = await _locationResolver.ResolveCurrentLocationIdAsync(ct);

        // A manifest qualifies when it is at this location, is not canceled and has at least one
        // open item on a shown product. With showAllProducts false, a manifest whose only open
        // items are single-sale-default products is dropped, even if it has closed items on other
        // products. AsSplitQuery loads each Include chain with its own SQL query, which avoids one
        // wide join multiplying rows across receptions and items.
        var manifests = await _dbContext.CargoManifests
            .AsNoTracking()
            .Include(m => m.Driver).ThenInclude(d => d.Person)
            .Include(m => m.Receptions).ThenInclude(r => r.Source)
            .Include(m => m.Receptions).ThenInclude(r => r.Items).ThenInclude(i => i.Product)
            .Where(m => m.LocationId == locationId && m.Status != CargoReceptionStatus.Canceled
                        && m.Receptions.SelectMany(r => r.Items).Any(i => !i.IsClosed && (showAllProducts || !i.Product.IsSingleSaleDefault)))
            .AsSplitQuery()
            .ToListAsync(ct);

        // This projection runs in memory on the loaded entities, so the null fallbacks below are
        // evaluated in C#.
        var cards = manifests.Select(m =>
        {
            string headerTitle;
            // For the single-shipper modes the header names the cargo owner from
            // the first reception only; other receptions on the same manifest may have different
            // sources and are not reflected here.
            if (m.Mode == ReceptionMode.Aggregated || m.Mode == ReceptionMode.UnifiedLegacy)
            {
                // Receptions are loaded without an OrderBy, so which reception counts as the first
                // one follows the order the query returns them in.
                var firstReception = m.Receptions.FirstOrDefault();
                headerTitle = $"صاحب بار: {firstReception?.Source?.Title ?? firstReception?.TemporaryShipperName ?? "نامشخص"}";
            }
            else
            {
                // For other modes the header names the driver, falling back to the temporary
                // driver name and then to the fixed unknown label.
                headerTitle = $"راننده: {m.Driver?.Person?.FullName ?? m.TemporaryDriverName ?? "نامشخص"}";
            }

            // Items keep the showAllProducts filter, so open items, closed items and footer totals
            // all count the same product set; an excluded product never appears in any of them.
            var items = m.Receptions
                .SelectMany(r => r.Items
                    .Where(i => showAllProducts || !i.Product.IsSingleSaleDefault)
                    .Select(i => new
                    {
                        ProductName = i.Product.Name,
                        SortOrder = i.Product.SortOrder,
                        Title = i.Title,
                        SourceName = r.Source?.Title ?? r.TemporaryShipperName ?? "نامشخص",
                        Quantity = i.Quantity,
                        Weight = i.Weight,
                        RemainQuantity = i.RemainQuantity,
                        RemainWeight = i.RemainWeight,
                        IsClosed = i.IsClosed
                    }))
                .ToList();

            // Open and closed lists sort by product SortOrder and then by name. For example, "B"
            // with SortOrder 1 comes before "A" with SortOrder 2. A null Title becomes an empty
            // string. Footer totals group by name plus SortOrder and add up the initial quantity
            // and weight of open and closed items together, not the remaining amounts.
            return new ReceptionDashboardCardDto
            {
                ManifestId = m.Id,
                ManifestCode = m.ManifestCode,
                Mode = m.Mode,
                HeaderTitle = headerTitle,
                CargoDate = m.CargoDate,
                CreatedAt = m.CreatedAt,
                OpenItems = items
                    .Where(i => !i.IsClosed)
                    .OrderBy(i => i.SortOrder)
                    .ThenBy(i => i.ProductName)
                    .Select(i => new ReceptionDashboardItemDto
                    {
                        ProductName = i.ProductName,
                        SortOrder = i.SortOrder,
                        Title = i.Title ?? "",
                        SourceName = i.SourceName,
                        InitialQuantity = i.Quantity,
                        InitialWeight = i.Weight,
                        RemainQuantity = i.RemainQuantity,
                        RemainWeight = i.RemainWeight
                    })
                    .ToList(),
                ClosedItems = items
                    .Where(i => i.IsClosed)
                    .OrderBy(i => i.SortOrder)
                    .ThenBy(i => i.ProductName)
                    .Select(i => new ReceptionDashboardItemDto
                    {
                        ProductName = i.ProductName,
                        SortOrder = i.SortOrder,
                        Title = i.Title ?? "",
                        SourceName = i.SourceName,
                        InitialQuantity = i.Quantity,
                        InitialWeight = i.Weight,
                        RemainQuantity = i.RemainQuantity,
                        RemainWeight = i.RemainWeight
                    })
                    .ToList(),
                FooterSummaries = items
                    .GroupBy(i => new { i.ProductName, i.SortOrder })
                    .Select(g => new ProductSummaryDto
                    {
                        ProductName = g.Key.ProductName,
                        SortOrder = g.Key.SortOrder,
                        TotalQuantity = g.Sum(x => x.Quantity),
                        TotalWeight = g.Sum(x => x.Weight)
                    })
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.ProductName)
                    .ToList()
            };
        }).ToList();

        // Cards sort newest first by CargoDate, falling back to CreatedAt when CargoDate is null.
        // For example, a card with no cargo date that was created on 5 May sorts ahead of one with
        // a cargo date of 4 May.
        var sortedCards = cards
            .OrderByDescending(c => c.CargoDate ?? c.CreatedAt)
            .ToList();

        // Truncating to midnight means the time of day in targetDate has no effect.
        var start = targetDate.Date;
        // The range is inclusive at both ends and stops one tick before the next midnight; for 2
        // March it covers 2 March 00:00:00 through 23:59:59.9999999, so an invoice stamped exactly
        // at the next midnight counts for the following day only.
        var end = start.AddDays(1).AddTicks(-1);

        // Sales count only items that are not deleted, on invoices at this location that are
        // neither canceled nor drafts, and the invoice's CreatedAt decides the day. Grouping by
        // ProductId keeps two products that share a name apart, and only Weight is summed.
        var invoices = await _dbContext.SalesInvoiceItems
            .AsNoTracking()
            .Include(i => i.Product)
            .Include(i => i.SalesInvoice)
            .Where(i => !i.IsDeleted
                        && i.SalesInvoice.LocationId == locationId
                        && i.SalesInvoice.Status != SalesInvoiceStatus.Canceled
                        && i.SalesInvoice.Status != SalesInvoiceStatus.Draft
                        && i.SalesInvoice.CreatedAt >= start && i.SalesInvoice.CreatedAt <= end)
            .GroupBy(i => new { i.ProductId, i.Product.Name, i.Product.SortOrder })
            .Select(g => new DailySalesSummaryDto
            {
                ProductName = g.Key.Name,
                SortOrder = g.Key.SortOrder,
                TotalWeight = g.Sum(i => i.Weight)
            })
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.ProductName)
            .ToListAsync(ct);

        return new ReceptionDashboardResultDto
        {
            Cards = sortedCards,
            SalesSummaries = invoices
        };
    }
}
