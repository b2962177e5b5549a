/*
 * Builds search results for lookup dropdowns from shipper sources, persons and shippers, read
 * without change tracking. A free-text term is matched against names, mobiles and, when it parses
 * as an integer, a legacy id. Each match becomes a LookupItemDto whose ExtraData holds a JSON
 * object tagged with a type. The shipper-source search leaves out the cash-sales legacy code read
 * from global settings. It also merges in persons with no sources under negated Ids and ranks
 * everything through SortLookupResults. The session search adds a linkedProfileId to shippers that
 * have a source pointing back to them.
 */
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    // ==========================================
    // 1. SHIPPER & PERSON LOOKUPS
    // ==========================================

    public async Task<List<LookupItemDto>> SearchShipperSourcesAsync(string term, CancellationToken cancellationToken)
    {

        // Fetched before either query is built, because both filters compare against its Id.
        var cashSalesCode = await GetCashSalesCodeAsync(cancellationToken);

        var query = _dbContext.ShipperSources
            .AsNoTracking()
                .Include(s => s.Shipper)
                    .ThenInclude(sh => sh.Person)
            .Where(s=> s.LegacyPersonId != cashSalesCode.Id)
            .AsQueryable();

        var personQuery = _dbContext.Persons
            .AsNoTracking()
            .Include(p => p.ShipperRole)
                .ThenInclude(s => s.Sources)
            .Where(p => p.LegacyId != cashSalesCode.Id)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(term))
        {
            // For a term like "125", legacyId becomes 125 and the legacy-id clause can match. For
            // a non-numeric term isNumber is false, so that clause never matches, even though
            // legacyId is 0.
            bool isNumber = int.TryParse(term, out int legacyId);
            query = query.Where(s => s.Title.Contains(term) ||
                                      s.Shipper.Person.FullName.Contains(term) ||
                                      (isNumber && s.LegacyPersonId == legacyId));

            personQuery = personQuery.Where(p =>
                                      p.FullName.Contains(term) ||
                                      p.Mobile.Contains(term) ||
                                      (isNumber && p.LegacyId == legacyId));
        }

        // Applied whether or not there is a term. A person whose shipper role already has sources
        // is left out here, since that person is reached through the source rows instead.
        personQuery = personQuery.Where(p => p.ShipperRole == null || !p.ShipperRole.Sources.Any());

        var results = await query.Select(s => new LookupItemDto
        {
            // Using Source ID directly
            Id = s.Id,
            Title = s.Title,
            SubTitle = s.LegacyPersonId > 0 ? $"کد: {s.LegacyPersonId}" : null,
            ExtraData = JsonSerializer.Serialize(new { type = "Source", defaultContractType = s.Shipper.DefaultContractType })
        }).ToListAsync(cancellationToken);

        // The Id is negated to tell persons apart from source Ids in the combined list. For
        // example, a person with Id 17 is returned as -17.
        var persons = await personQuery.Select(p => new LookupItemDto
        {
            // Flip negative for unlinked persons
            Id = -p.Id,
            Title = p.FullName,
            SubTitle = p.LegacyId > 0 ? $"کد: {p.LegacyId}" : null,
            ExtraData = JsonSerializer.Serialize(new { type = "Person" })
        }).ToListAsync(cancellationToken);

        // Combine sources before persons, then apply the match sorting
        var combined = results.Concat(persons).ToList();

        // Both queries above have no row limit, so the 40-item cap applies only here, after
        // merging. Passing false orders a blank-term result by Id descending instead of by Title.
        return SortLookupResults(combined, term, false);
    }

    public async Task<LegacySystemCodeItemDto> GetCashSalesCodeAsync(CancellationToken cancellationToken)
    {
        // The cash-and-sales account is read from the legacy system codes setting, as the other services read it.
        var codes = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), cancellationToken);
        // When the setting is absent, this comes from the freshly constructed default
        // LegacySystemCodesDto.
        return codes.CashSales;
    }

    public async Task<List<LookupItemDto>> SearchPersonsAsync(string term, CancellationToken cancellationToken)
    {
        // A blank or whitespace term matches every person, and Take(40) bounds the result. The
        // subtitle prefers the mobile number and falls back to the legacy code.
        bool isNumber = int.TryParse(term, out int legacyId);
        return await _dbContext.Persons
            .AsNoTracking()
            .Where(p => string.IsNullOrWhiteSpace(term) || p.FullName.Contains(term) || p.Mobile.Contains(term) || (isNumber && p.LegacyId == legacyId))
            .Select(p => new LookupItemDto
            {
                Id = p.Id,
                Title = p.FullName,
                SubTitle = !string.IsNullOrWhiteSpace(p.Mobile) ? p.Mobile : (p.LegacyId > 0 ? $"کد: {p.LegacyId}" : null),
                ExtraData = JsonSerializer.Serialize(new { type = "CustomAgent" })
            })
            .Take(40)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<LookupItemDto>> SearchShippersForSessionAsync(string term, CancellationToken cancellationToken)
    {
        bool isNumber = int.TryParse(term, out var legacyId);

        // Only shippers with at least one source are returned, at most 40. The legacy person id is
        // carried in ExtraData so that it can be read back below.
        var shippers = await _dbContext.Shippers
            .AsNoTracking()
            .Where(s => s.Sources.Count > 0)
            .Include(s => s.Person)
            .Where(s => string.IsNullOrWhiteSpace(term)
                        || s.Person.FullName.Contains(term)
                        || s.Person.Mobile.Contains(term)
                        || (isNumber && s.Person.LegacyId == legacyId))
            .Select(s => new LookupItemDto
            {
                Id = s.Id,
                Title = s.Person.FullName,
                SubTitle = !string.IsNullOrWhiteSpace(s.Person.Mobile) ? s.Person.Mobile : null,
                ExtraData = JsonSerializer.Serialize(new
                {
                    type = "ShipperProfile",
                    legacyPersonId = s.Person.LegacyId
                })
            })
            .Take(40)
            .ToListAsync(cancellationToken);

        // Map these shippers' linked source IDs to their LinkedProfileId
        var sourceIds = await _dbContext.ShipperSources
            .AsNoTracking()
            .Where(s => s.LegacyPersonId > 0 && _dbContext.Persons.Any(p => p.LegacyId == s.LegacyPersonId && p.ShipperRole != null && p.ShipperRole.Id == s.ShipperId))
            .ToListAsync(cancellationToken);

        foreach (var shipper in shippers.ToList())
        {
            // A source qualifies when its legacy person id belongs to a person whose shipper role
            // is this same shipper. The first such source is used.
            var matchedSource = sourceIds.FirstOrDefault(s => s.ShipperId == shipper.Id);
            if (matchedSource != null)
            {
                var dataObj = JsonSerializer.Deserialize<dynamic>(shipper.ExtraData ?? "{}");
                // Persist LinkedProfileId in ExtraData payload for smooth dropdown auto-selection
                var modifiedDto = new LookupItemDto
                {
                    Id = shipper.Id, // Expected select value (Shipper.Id)
                    Title = shipper.Title,
                    SubTitle = $"{shipper.SubTitle} </> SourceId: {matchedSource.Id}", // We'll clean this up at the page level or keep ExtraData structured
                    ExtraData = JsonSerializer.Serialize(new
                    {
                        type = "ShipperProfile",
                        legacyPersonId = shipper.ExtraData.Contains("legacyPersonId") ? JsonSerializer.Deserialize<JsonElement>(shipper.ExtraData).GetProperty("legacyPersonId").ToString() : "0",
                        linkedProfileId = matchedSource.Id
                    })
                };
                
                // Explicitly format correct ExtraData
                var dataObjResolved = JsonSerializer.Deserialize<JsonElement>(shipper.ExtraData);
                // This second build is the one that goes into the list. legacyPersonId is read
                // back from the JSON written above and comes out as a string: a stored 125 becomes
                // "125", and it becomes "0" if the property is missing. linkedProfileId is the
                // matched source's Id.
                modifiedDto = new LookupItemDto
                {
                    Id = shipper.Id,
                    Title = shipper.Title,
                    SubTitle = shipper.SubTitle,
                    ExtraData = JsonSerializer.Serialize(new
                    {
                        type = "ShipperProfile",
                        legacyPersonId = dataObjResolved.TryGetProperty("legacyPersonId", out JsonElement resolvedLegacyPersonId) ? resolvedLegacyPersonId.ToString() : "0",
                        linkedProfileId = matchedSource.Id
                    })
                };
                
                // The loop runs over a copy, so the slot in the list itself can be replaced in place.
                var itemIndex = shippers.IndexOf(shipper);
                // Shippers with no matching source keep their original item, without a
                // linkedProfileId.
                shippers[itemIndex] = modifiedDto;
            }
        }

        // Same order and count as the query above, at most 40 items.
        return shippers;
    }

    /// <summary>
    /// With a blank term and isTitleSorted false, items are ordered by Id descending rather than
    /// by Title. The 40-item cap applies in both branches, so callers get at most 40 items.
    /// </summary>
    private List<LookupItemDto> SortLookupResults(List<LookupItemDto> dtos, string? term, bool isTitleSorted = true)
    {
        // A non-empty term ranks items by match quality. Ties are broken by Title, and the result
        // is capped at 40.
        if (!string.IsNullOrWhiteSpace(term))
        {
            // Only the begins-with tier uses this trimmed, lower-cased copy. The exact-match tier
            // compares against the untrimmed term, ignoring case.
            var t = term.Trim().ToLower();

            return dtos
                .OrderBy(d =>
                {
                    // 🥇 Tier 0: Exact Match (Title or SubTitle/Mobile exactly matches term)
                    if (string.Equals(d.Title, term, StringComparison.OrdinalIgnoreCase))
                        return 0;
                    // This lets an exactly typed mobile number or subtitle rank as high as an
                    // exact name. For example, with term "Ali", a title "ali" ranks 0, "Alireza"
                    // ranks 1 and "Karim Ali" ranks 2.
                    if (!string.IsNullOrWhiteSpace(d.SubTitle) &&
                        string.Equals(d.SubTitle, term, StringComparison.OrdinalIgnoreCase))
                        return 0;

                    // 🥈 Tier 1: Begins With (Title or SubTitle/Mobile starts with term)
                    if (d.Title.ToLower().StartsWith(t))
                        return 1;
                    // A null or blank SubTitle is skipped before ToLower, so items without a
                    // subtitle can reach tier 1 only through their Title.
                    if (!string.IsNullOrWhiteSpace(d.SubTitle) && d.SubTitle.ToLower().StartsWith(t))
                        return 1;

                    // 🥉 Tier 2: Contains (Fallback anywhere)
                    return 2;
                })
                .ThenBy(d => d.Title)
                .Take(40)
                .ToList();
        }

        // Default fallback sorting if term is empty (alphabetical Title A-Z or Descending Id)
        return isTitleSorted
            ? [.. dtos.OrderBy(d => d.Title).Take(40)]
            : [.. dtos.OrderByDescending(d => d.Id).Take(40)];
    }
}
