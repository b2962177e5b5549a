/*
 * Maps each distinct "shipperId_productId" key to the mean per-unit weight of that shipper's
 * latest 21 positive cargo items for that product, rounded to three decimals. Unparsable keys are
 * left out, and keys with under 10 items map to -1. Each key costs one awaited query on
 * _dbContext.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Inventory;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Infrastructure.Data;
using System.Linq.Expressions;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoInventoryService : ICargoInventoryService
{
    public async Task<Dictionary<string, decimal>> GetHistoricalAverageWeightsAsync(List<string> queries, CancellationToken ct = default)
    {
        var result = new Dictionary<string, decimal>();

        if (queries == null || !queries.Any())
            return result;

        // Distinct skips repeat database queries for duplicate keys.
        foreach (var q in queries.Distinct())
        {
            var parts = q.Split('_');

            // "12_345" yields shipper 12 and product 345, while "12_3_4" or "x_5" is skipped and
            // missing from the result.
            if (parts.Length != 2 ||
                !int.TryParse(parts[0], out var shipperId) ||
                !int.TryParse(parts[1], out var prodId))
                continue;

            // Filtering on Quantity > 0 keeps the later division from dividing by zero.
            var latestCargos = await _dbContext.CargoItems
                        .AsNoTracking()
                        .Where(c =>
                            c.ProductId == prodId &&
                            c.CargoReception.SourceId == shipperId &&
                            c.Quantity > 0 &&
                            c.Weight > 0)
                        .OrderByDescending(c => c.Id)
                        .Take(21)
                        .Select(c => new
                        {
                            c.Quantity,
                            c.Weight
                        })
                        .ToListAsync(ct);

            if (latestCargos.Count < 10)
            {
                result[q] = -1;
                continue;
            }

            // This averages the per-item ratios, so items 10/2 and 9/3 give 4, not 19/5 = 3.8.
            var avgWeight = latestCargos
                .Select(x => x.Weight / x.Quantity)
                .ToList()
                .Average();

            // Math.Round rounds midpoints to even by default.
            result[q] = Math.Round(avgWeight, 3);
        }

        return result;
    }
}
