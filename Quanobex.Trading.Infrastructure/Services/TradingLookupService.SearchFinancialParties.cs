/*
 * Builds a lookup list of financial parties from persons and shipper sources, leaving out the
 * cash-sales code and narrowing by a term that matches names or, when numeric, legacy ids. Person
 * rows get negated ids, source rows keep positive ids, and each carries JSON ExtraData; rows
 * sharing a title are then collapsed. With forFilter set, distinct temporary names from four
 * tables are appended, and a cash-sales entry may be placed first. The combined list is returned
 * through SortLookupResults.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    /// <summary>
    /// دریافت لیست آیتم‌های مشترک برای جستجو
    /// </summary>
    public async Task<List<LookupItemDto>> SearchFinancialPartiesAsync(string term, bool forFilter = false, CancellationToken ct = default)
    {
        // The returned code's Id is used both to exclude matching records here and to build the
        // optional cash-sales entry later.
        var cashSalesCode = await GetCashSalesCodeAsync(ct);
        
        // Persons whose shipper role has sources are left out, since those parties appear through
        // their shipper source rows instead.
        var personQuery = _dbContext.Persons
            .AsNoTracking()
            .Where(p => p.LegacyId != cashSalesCode.Id && (p.ShipperRole == null || !p.ShipperRole.Sources.Any()))
            .AsQueryable();

        var shipperSourceQuery = _dbContext.ShipperSources
            .AsNoTracking()
            .Where(s => s.LegacyPersonId != cashSalesCode.Id)
            .AsQueryable();

        // جمع‌آوری اپ‌های تمپ فعال
        var tempShippers = _dbContext.SalesInvoices.AsNoTracking()
            .Where(x => x.TemporaryCustomerName != null)
            .Select(x => x.TemporaryCustomerName).Distinct();

        var tempDrivers = _dbContext.CargoManifests.AsNoTracking()
            .Where(x => x.TemporaryDriverName != null)
            .Select(x => x.TemporaryDriverName).Distinct();

        var tempRecipients = _dbContext.CargoReceptions.AsNoTracking()
            .Where(x => x.TemporaryShipperName != null)
            .Select(x => x.TemporaryShipperName).Distinct();

        var tempParties = _dbContext.FinancialTransactions.AsNoTracking()
            .Where(x => x.ChequeIssuerName != null)
            .Select(x => x.ChequeIssuerName).Distinct();

        if (!string.IsNullOrWhiteSpace(term))
        {
            // A term such as "120" also matches records whose legacy id is 120, while a term such
            // as "ab" matches by name only.
            bool isNumber = int.TryParse(term, out var legacyId);

            personQuery = personQuery.Where(p => (p.FullName.Contains(term) || (isNumber && p.LegacyId == legacyId)));
            shipperSourceQuery = shipperSourceQuery.Where(s => s.Title.Contains(term) || (isNumber && s.LegacyPersonId == legacyId));
            
            tempShippers = tempShippers.Where(x => x.Contains(term));
            tempDrivers = tempDrivers.Where(x => x.Contains(term));
            tempRecipients = tempRecipients.Where(x => x.Contains(term));
            tempParties = tempParties.Where(x => x.Contains(term));
        }

        var persons = await personQuery
            .Select(p => new 
            { 
                p.Id, 
                p.FullName, 
                p.LegacyId,
                p.NationalCode
            }).ToListAsync(ct);

        // Negating the id keeps person ids apart from source ids. For example, person 5 becomes
        // -5, and the sign later marks the row as a person in the title grouping.
        var personResults = persons.Select(p => new LookupItemDto
        {
            Id = -p.Id,
            Title = p.FullName,
            SubTitle = p.LegacyId > 0 ? $"کد: {p.LegacyId}" : null,
            ExtraData = System.Text.Json.JsonSerializer.Serialize(new 
            { 
                Type = "Person", 
                Id = p.Id, 
                NationalCode = p.NationalCode 
            })
        }).ToList();

        var shippers = await shipperSourceQuery
            .Select(s => new 
            { 
                s.Id, 
                s.Title, 
                s.LegacyPersonId, 
                s.Shipper.PersonId,
                ShipperNationalCode = s.Shipper.Person.NationalCode,
                DefaultContractType = s.Shipper.DefaultContractType 
            }).ToListAsync(ct);

        // Source ids stay positive, which the grouping below relies on. A title group that has any
        // positive id keeps all of its positive rows; otherwise only its first row is kept. So
        // source "X" (3) with person "X" (-7) leaves only the source, and two persons titled "Y"
        // leave one.
        var sourceResults = shippers.Select(s => new LookupItemDto
        {
            Id = s.Id,
            Title = s.Title,
            SubTitle = s.LegacyPersonId > 0 ? $"کد: {s.LegacyPersonId}" : null,
            ExtraData = System.Text.Json.JsonSerializer.Serialize(new 
            { 
                Type = "Source", 
                Id = s.PersonId, 
                NationalCode = s.ShipperNationalCode,
                DefaultContractType = s.DefaultContractType 
            })
        }).ToList();

        // ادغام و "دودوئیی کردن" نتایج دائمی
        var finalResults = sourceResults.Concat(personResults)
            .GroupBy(x => x.Title)
            .SelectMany(g => g.Any(x => x.Id > 0) ? g.Where(x => x.Id > 0) : g.Take(1))
            .ToList();

        // اضافه کردن آیتم‌های موقت در صورت فیلتر
        if (forFilter)
        {
            // The temporary-name queries are built earlier but only run here, so they are executed
            // only when forFilter is true.
            var tempList = await tempShippers.ToListAsync(ct);
            var driverList = await tempDrivers.ToListAsync(ct);
            var reciList = await tempRecipients.ToListAsync(ct);
            var partyList = await tempParties.ToListAsync(ct);

            // Distinct removes names repeated across the four tables, and blank names are dropped.
            var allTemps = tempList.Concat(driverList).Concat(reciList).Concat(partyList).Distinct().Where(x => !string.IsNullOrWhiteSpace(x));

            int tempId = -1000000;
            foreach (var t in allTemps)
            {
                // A temporary name that matches an existing title is skipped, so permanent entries
                // take precedence.
                if (!finalResults.Any(x => x.Title == t))
                {
                    // Temporary ids count down from -1000000, giving -1000000 to the first name
                    // and -1000001 to the second.
                    finalResults.Add(new LookupItemDto { Id = tempId--, Title = t!, ExtraData = "Temp" }); 
                }
            }

            // اضافه کردن آپشن نقدی
            if (string.IsNullOrWhiteSpace(term) || cashSalesCode.Id.ToString().Contains(term) || cashSalesCode.Title.Contains(term))
            {
                // The cash-sales entry uses the same negated-id scheme as persons; this check
                // skips it when a cash-sales entry is already listed.
                if (!finalResults.Any(x => x.ExtraData == "CashSales"))
                {
                    // The entry is inserted at index 0, and its id is negated like a person id.
                    finalResults.Insert(0, new LookupItemDto
                    {
                        Id = -cashSalesCode.Id,
                        Title = cashSalesCode.Title,
                        SubTitle = $"کد: {cashSalesCode.Id}",
                        ExtraData = "CashSales"
                    });
                }
            }
        }

        // The final order comes from SortLookupResults, which is given the search term.
        return SortLookupResults(finalResults, term, true);
    }
}
