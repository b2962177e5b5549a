/*
 * Builds a customer lookup list from three sources: persons, distinct temporary customer names
 * typed on sales invoices, and the cash-sales entry. The optional term filters all three, and each
 * source is mapped to LookupItemDto rows whose ExtraData JSON records a Source tag ("Person",
 * "Temp" or "CashSales"). The merged list is handed to SortLookupResults.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Application.DTOs.Lookups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Quanobex.Trading.Application.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> GetCustomerLookupAsync(string term, CancellationToken ct)
    {
        // The cash-sales code is loaded first because its Id both excludes the matching person
        // here and builds the injected row below.
        var cashSalesCode = await GetCashSalesCodeAsync(ct);

        var personsQuery = _dbContext.Persons
            .Include(p => p.CustomerRole)
            .Where(p => p.LegacyId != cashSalesCode.Id)
            .AsNoTracking()
            .AsQueryable();

        // Fetch distinct Temporary Customer Names directly from SalesInvoices
        var tempQuery = _dbContext.SalesInvoices
            .Where(x => x.TemporaryCustomerName != null)
            .Select(x => x.TemporaryCustomerName)
            .Distinct()
            .AsQueryable();

        // Filter by term
        if (!string.IsNullOrWhiteSpace(term))
        {
            // When the term is not numeric the flag is false, so the legacy-id comparison cannot
            // match the default 0 that TryParse leaves in legacyId.
            var legacyIdTerm = int.TryParse(term, out int legacyId);
            personsQuery = personsQuery.Where(p => p.FullName.Contains(term) ||
                                                   p.Mobile.Contains(term) ||
                                                   (legacyIdTerm && p.LegacyId == legacyId));

            tempQuery = tempQuery.Where(x => x.Contains(term));
        }

        // Execute queries
        var personsList = await personsQuery.Select(p => new
        {
            PersonId = p.Id,
            p.FullName,
            p.LegacyId,
            p.Mobile,
            CustomerId = p.CustomerRole != null ? p.CustomerRole.Id : (int?)null
        }).ToListAsync(ct);

        // SubTitle prefers the legacy code when it is positive, then a non-blank mobile, else
        // null; a person with LegacyId 0 and mobile set shows the mobile.
        var results = personsList.Select(p => new LookupItemDto
        {
            Id = p.PersonId,
            Title = p.FullName,
            SubTitle = p.LegacyId > 0 ? $"کد: {p.LegacyId}"
                     : (!string.IsNullOrWhiteSpace(p.Mobile) ? p.Mobile : null),
            ExtraData = JsonSerializer.Serialize(new
            {
                Source = "Person",
                PersonId = p.PersonId,
                CustomerId = p.CustomerId
            })
        }).ToList();

        var tempList = await tempQuery.ToListAsync(ct);

        // Add temp ones
        int tempId = -1000000;
        foreach (var t in tempList)
        {
            // A temporary name is skipped when it exactly equals a person's FullName already in
            // the results.
            if (!results.Any(x => x.Title == t))
            {
                // Ids count down from -1000000 (then -1000001, and so on), so each temporary row
                // gets its own negative id.
                results.Add(new LookupItemDto
                {
                    Id = tempId--,
                    Title = t,
                    ExtraData = JsonSerializer.Serialize(new { Source = "Temp" })
                });
            }
        }

        // Inject Cash Sales Code into results when it matches
        if (string.IsNullOrWhiteSpace(term) ||
            cashSalesCode.Id.ToString().Contains(term) ||
            cashSalesCode.Title.Contains(term))
        {
            // The negated Id keeps this row apart from person ids; a cash code of 5 yields -5.
            // Insert(0) puts it ahead of the other rows before sorting.
            results.Insert(0, new LookupItemDto
            {
                Id = -cashSalesCode.Id,
                Title = cashSalesCode.Title,
                SubTitle = $"کد: {cashSalesCode.Id}",
                ExtraData = JsonSerializer.Serialize(new { Source = "CashSales" })
            });
        }

        return SortLookupResults(results, term, false);
    }
}
