using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> SearchShippersAndSourcesAsync(string term, CancellationToken cancellationToken = default)
    {
        // Both queries drop the cash-sales account by its legacy id, so it never shows up in the
        // picker.
        var cashSalesCode = await GetCashSalesCodeAsync(cancellationToken);

        // 1. استعلام بخش دائمی
        var shippersQuery = _dbContext.Shippers
            .Include(s => s.Person)
            .Where(s => s.Person.LegacyId != cashSalesCode.Id)
            .AsNoTracking().AsQueryable();

        // 2. استعلام بخش منبع
        var sourcesQuery = _dbContext.ShipperSources
            .Where(s => s.LegacyPersonId != cashSalesCode.Id)
            .AsNoTracking().AsQueryable();

        // An empty or whitespace term applies no filter, so every shipper and source is returned.
        if (!string.IsNullOrWhiteSpace(term))
        {
            // A numeric term also matches the legacy id exactly. For example, "120" finds code 120
            // as well as any name containing "120". A non-numeric term only matches names.
            bool isNumber = int.TryParse(term, out int legacyId);
            shippersQuery = shippersQuery.Where(s =>
                s.Person.FullName.Contains(term) ||
                (isNumber && s.Person.LegacyId == legacyId));

            sourcesQuery = sourcesQuery.Where(s =>
                s.Title.Contains(term) ||
                (isNumber && s.LegacyPersonId == legacyId));
        }

        // نگاشت نهایی دو بخش به LookupItemDto
        var shipperResults = await shippersQuery.Select(s => new LookupItemDto
        {
            Id = -s.Id, // منفی برای شناسایی
            Title = s.Person.FullName,
            SubTitle = s.Person.LegacyId > 0 ? $"کد: {s.Person.LegacyId}" : null,
            ExtraData = JsonSerializer.Serialize(new
            {
                type = "Shipper", mobile = s.Person.Mobile, nationalCode = s.Person.NationalCode,
                address = s.Person.Address, personFullName = s.Person.FullName, defaultContractType = s.DefaultContractType
            })
        }).ToListAsync(cancellationToken);

        // Source ids stay positive and shipper ids are negated, so one id field tells the two
        // kinds apart. For example, shipper 7 comes back as -7.
        var sourceResults = await sourcesQuery.Select(s => new LookupItemDto
        {
            Id = s.Id, // مثبت برای شناسایی
            Title = s.Title,
            SubTitle = s.LegacyPersonId > 0 ? $"کد: {s.LegacyPersonId}" : null,
            ExtraData = JsonSerializer.Serialize(new
            {
                type = "Source", mobile = s.Shipper.Person.Mobile, nationalCode = s.Shipper.Person.NationalCode,
                address = s.Shipper.Person.Address, personFullName = s.Shipper.Person.FullName, defaultContractType = s.Shipper.DefaultContractType
            })
        }).ToListAsync(cancellationToken);

        // ترکیب و حذف تکراری‌ها (در صورت وجود در هر دو)
        var combined = shipperResults.Concat(sourceResults)
            .GroupBy(x => x.Title)
            .SelectMany(g => g.Any(x => x.Id < 0) ? g.Where(x => x.Id < 0) : g.Take(1))
            .ToList();

        // Shippers are listed before sources, so when a title appears in both, grouping by title
        // keeps every shipper entry and drops the source one. The final order comes from
        // SortLookupResults, not from this merge.
        return SortLookupResults(combined, term, true);
    }
}
