/*
 * Looks up people to pick as customers and turns them into lookup items. Filter mode hands off to
 * GetCustomerLookupAsync; otherwise the cash-sales account is left out, the term is matched, rows
 * are projected, and SortLookupResults orders the list.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Core.Entities;
using System.Text.Json;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> SearchCustomersAsync(string term, bool forFilter = false, CancellationToken cancellationToken = default)
    {
        // Filter controls also list the walk-in names and the cash-sales account that invoices carry.
        if (forFilter)
            return await GetCustomerLookupAsync(term, cancellationToken);

        // The cash-sales account is left out by comparing its Id with each person's LegacyId.
        var cashSalesCode = await GetCashSalesCodeAsync(cancellationToken);

        var query = _dbContext.Persons
            .Include(p => p.CustomerRole)
            .AsNoTracking()
            .Where(p => p.LegacyId != cashSalesCode.Id);

        if (!string.IsNullOrWhiteSpace(term))
        {
            // A term of "125" matches names or mobiles containing "125" or LegacyId 125, while
            // "ali" matches only text.
            bool isNumber = int.TryParse(term, out int legacyId);
            query = query.Where(p => p.FullName.Contains(term) ||
                                     p.Mobile.Contains(term) ||
                                     (isNumber && p.LegacyId == legacyId));
        }

        // LegacyId 42 with a mobile gives a subtitle like "کد: 42 | mobile". Zero drops the code
        // part, and customerId and categoryId appear only when a customer role exists.
        var results = await query
            .Select(p => new LookupItemDto
            {
                Id = p.Id,
                Title = p.FullName,
                SubTitle = (p.LegacyId > 0 ? string.Format("کد: {0}", p.LegacyId) : "") +
                           (!string.IsNullOrWhiteSpace(p.Mobile) ? string.Format(" | {0}", p.Mobile) : ""),
                ExtraData = p.CustomerRole != null
                    ? JsonSerializer.Serialize(new { customerId = p.CustomerRole.Id, categoryId = p.CustomerRole.CategoryId, mobile = p.Mobile, personId = p.Id })
                    : JsonSerializer.Serialize(new { mobile = p.Mobile, personId = p.Id })
            })
            .ToListAsync(cancellationToken);

        return SortLookupResults(results, term, false);
    }
}
