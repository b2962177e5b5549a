/*
 * Builds shipper autocomplete suggestions from two sources: shipper source records, leaving out
 * the one whose legacy person id equals the cash-sales code's Id, and distinct temporary shipper
 * names typed on cargo receptions. The same term filters both queries, and each is loaded
 * separately. Temporary names that don't already appear as a source title are then appended, and
 * the shared sort helper orders the combined list.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Trading.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Application.Services;
using Quanobex.Trading.Core.Enums;
using System.Text.Json;
using System.Threading;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> GetShippersAutocompleteAsync(string term, CancellationToken cancellationToken = default)
    {
        var cashSalesCode = await GetCashSalesCodeAsync(cancellationToken);
        var query = _dbContext.ShipperSources
            .AsNoTracking()
            .Where(s => s.LegacyPersonId != cashSalesCode.Id)
            .Include(s => s.Shipper)
                .ThenInclude(sh => sh.Person)
            .AsQueryable();

        var tempNames = _dbContext.CargoReceptions
            .AsNoTracking()
            .Where(x => x.TemporaryShipperName != null)
            .Select(x => x.TemporaryShipperName!)
            .Distinct();

        if (!string.IsNullOrWhiteSpace(term))
        {
            // A numeric term also matches a source whose legacy person id equals it exactly;
            // isNumber keeps a non-numeric term from matching id 0.
            bool isNumber = int.TryParse(term, out int legacyId);
            query = query.Where(s => 
                s.Title.Contains(term) ||
                s.Shipper.Person.FullName.Contains(term) ||
                (isNumber && s.LegacyPersonId == legacyId)
            );
            tempNames = tempNames.Where(x => x.Contains(term));
        }

        // ExtraData is tagged "Source" so callers can tell these items from temporary ones.
        // SubTitle appears only when the legacy id is positive.
        var results = await query
            .Select(s => new LookupItemDto
            {
                Id = s.Id,
                Title = s.Title,
                SubTitle = s.LegacyPersonId > 0 ? $"کد: {s.LegacyPersonId}" : null,
                RelatedId = s.Shipper.PersonId,
                ExtraData = JsonSerializer.Serialize(new
                {
                    type = "Source",
                    mobile = s.Shipper.Person.Mobile,
                    nationalCode = s.Shipper.Person.NationalCode,
                    address = s.Shipper.Person.Address,
                    personFullName = s.Shipper.Person.FullName,
                    allowFreightPayment = s.AllowFreightPayment,
                    defaultContractType = s.Shipper.DefaultContractType
                })
            })
            .ToListAsync(cancellationToken);

        var tempList = await tempNames.ToListAsync(cancellationToken);
        // Temporary items get ids counting down: the first gets -3000000, the second -3000001, and
        // so on.
        int tempIdCounter = -3000000;
        foreach (var t in tempList)
        {
            // The title check is an exact in-memory comparison, so a temporary name equal to a
            // source title is dropped.
            if (!results.Any(x => x.Title == t))
            {
                results.Add(new LookupItemDto {
                    Id = tempIdCounter--,
                    Title = t,
                    ExtraData = JsonSerializer.Serialize(new { type = "Temp" })
                });
            }
        }

        return SortLookupResults(results, term, prioritizeId: true);
    }
}
