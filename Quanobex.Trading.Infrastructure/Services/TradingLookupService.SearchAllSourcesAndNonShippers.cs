/*
 * Searches people and shipper sources by a term and returns one lookup item per person id. Both
 * queries drop rows linked to the cash sales code's Id, are narrowed by the term, projected to one
 * shape and combined by a database Union. Grouping by Id in memory merges each person with sources
 * pointing at it before SortLookupResults orders the list.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.Interfaces;
using System.Threading;

namespace Quanobex.Trading.Infrastructure.Services;
public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> SearchAllSourcesAndNonShippersAsync(string term, CancellationToken cancellationToken)
    {
        var cashSalesCode = await this.GetCashSalesCodeAsync(cancellationToken);
        IQueryable<Core.Entities.Person> peopleQuery = _dbContext.Persons.Where(p=>p.LegacyId!= cashSalesCode.Id).AsNoTracking();
        IQueryable<Core.Entities.ShipperSource> sourcesQuery = _dbContext.ShipperSources.Where(s=>s.LegacyPersonId!= cashSalesCode.Id).AsNoTracking();
        if (!string.IsNullOrWhiteSpace(term))
        {
            // A term like "123" also matches LegacyId 123, while "ali" fails to parse, so only the
            // text clauses can match.
            bool isNumber = int.TryParse(term, out int legacyId);

            peopleQuery = peopleQuery.Where(p =>
              (p.FullName != null && p.FullName.Contains(term)) ||
              (p.Mobile != null && p.Mobile.Contains(term)) ||
              (isNumber && p.LegacyId == legacyId));

            sourcesQuery = sourcesQuery.Where(s =>
               (s.Title != null && s.Title.Contains(term)) ||
               (isNumber && s.LegacyPersonId == legacyId));
        }


        var peopleSelect = peopleQuery.Select(p => new
        {
            Id = p.Id,
            Title = p.FullName,
            LegacyId = p.LegacyId,
            IsSource = false
        });

        // A source takes its shipper's PersonId as Id, so it falls into the same group as that
        // person; a null LegacyPersonId becomes 0, which gives no SubTitle.
        var sourcesSelect = sourcesQuery.Select(s => new
        {
            Id = s.Shipper.PersonId,
            Title = s.Title,
            LegacyId = s.LegacyPersonId ?? 0,
            IsSource = true
        });

        // Union needs both projections to share member names, types and order, and it drops
        // identical rows.
        var dynamicResults = await peopleSelect.Union(sourcesSelect).ToListAsync(cancellationToken);

        var finalResults = dynamicResults
            .GroupBy(x => x.Id)
            .Select(g =>
            {
                // الویت با پرسونای اصلی است
                var item = g.FirstOrDefault(x => !x.IsSource);
                if (item != null)
                {
                    return new LookupItemDto
                    {
                        Id = item.Id,
                        Title = item.Title,
                        SubTitle = item.LegacyId > 0 ? $"کد: {item.LegacyId}" : null
                    };
                }

                // With no person row in the group, the first source row is used.
                var source = g.First();
                return new LookupItemDto
                {
                    Id = source.Id,
                    Title = source.Title,
                    SubTitle = source.LegacyId > 0 ? $"کد: {source.LegacyId}" : null
                };
            })
            .ToList();

        return this.SortLookupResults(finalResults, term, false);
    }
}
