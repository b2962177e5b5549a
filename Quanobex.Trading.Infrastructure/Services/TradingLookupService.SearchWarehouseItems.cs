/*
 * Returns active warehouse items as lookup entries, optionally narrowed by a title substring, with
 * the unit name as subtitle and source, status and vendor packed into a JSON string.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using System.Linq;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> SearchWarehouseItemsAsync(string term, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.WarehouseItems
            .AsNoTracking()
            .Where(x => x.IsActive);

        // A null, empty or whitespace term adds no filter, so every active item is returned.
        if (!string.IsNullOrWhiteSpace(term))
        {
            query = query.Where(x => x.Title.Contains(term));
        }

        // Only six columns are read; JSON serialization happens in memory after ToListAsync.
        return (await query
            .Select(x => new { x.Id, x.Title, x.UnitName, x.DefaultSourceId, x.Status, x.VendorTitle })
            .ToListAsync(cancellationToken))
            .Select(x => new LookupItemDto
            {
                Id = x.Id,
                Title = x.Title,
                SubTitle = x.UnitName,
                ExtraData = System.Text.Json.JsonSerializer.Serialize(new { 
                    DefaultSourceId = x.DefaultSourceId,
                    Status = (int)x.Status,
                    VendorTitle = x.VendorTitle
                })
            }).ToList();
    }
}
