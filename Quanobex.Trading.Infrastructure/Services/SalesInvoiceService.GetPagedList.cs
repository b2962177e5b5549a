/*
 * Builds one page of sales invoice list rows from a filter. It composes an untracked query over
 * invoices with their customer and person, and narrows it by each filter field that is set. It
 * then orders the query and loads every matching id, to count them and slice the requested page in
 * memory. A second query fetches only that page's invoices, which are put back into id order and
 * mapped using a legacy person id read from the global settings.
 */
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.Sales;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Microsoft.EntityFrameworkCore;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    public async Task<PagedResultDto<SalesInvoiceListDto>> GetPagedListAsync(SalesInvoiceFilterDto filter, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.SalesInvoices
            .Include(x => x.Customer).ThenInclude(c => c.Person)
            .AsNoTracking()
            .AsQueryable();

        // فیلترها
        if (!string.IsNullOrWhiteSpace(filter.InvoiceCode))
            query = query.Where(x => x.InvoiceCode.Replace("-", "").Contains(filter.InvoiceCode.Replace("-", "")));

        // The settings are read before the customer filter because the cash-sales legacy id is
        // needed there, and the completed-person id is needed later for mapping. A new empty
        // LegacySystemCodesDto is passed as the default value.
        var legacySystem = await _globalSettingService.GetValueAsync<LegacySystemCodesDto>("Legacy.SystemCodes", new LegacySystemCodesDto(), cancellationToken);
        int cashSalesPersonId = legacySystem.CashSales.Id;
        int completedPersonId = legacySystem.CompletedPerson.Id;

        if (filter.CustomerId.HasValue)
        {
            // A negative customer id selects walk-in sales. These are invoices with no customer
            // but a temporary name, or invoices whose customer's person carries the cash-sales
            // legacy id. For example, CustomerId -1 with cashSalesPersonId 5 matches both kinds.
            if (filter.CustomerId.Value < 0)
            {
                query = query.Where(x =>
                    (x.CustomerId == null && x.TemporaryCustomerName != null) ||
                    (x.Customer != null && x.Customer.Person.LegacyId == cashSalesPersonId));
            }
            else
            {
                query = query.Where(x => x.CustomerId == filter.CustomerId.Value);
            }
        }

        if (!string.IsNullOrWhiteSpace(filter.CustomerTerm))
        {
            var term = filter.CustomerTerm;
            // When the term parses as an integer, such as "1024", it is also compared exactly with
            // the person's legacy id. Otherwise isNumber is false and that branch matches nothing.
            // In both cases the term is still searched as a substring of the full name, the mobile
            // or the temporary name.
            bool isNumber = int.TryParse(term, out int legacyId);
            query = query.Where(x => (x.Customer != null && (
                                  x.Customer.Person.FullName.Contains(term) ||
                                  x.Customer.Person.Mobile.Contains(term) ||
                                  (isNumber && x.Customer.Person.LegacyId == legacyId))) ||
                                  (x.TemporaryCustomerName != null && x.TemporaryCustomerName.Contains(term)));
        }

        if (!string.IsNullOrWhiteSpace(filter.Note))
            query = query.Where(x => x.Note != null && x.Note.Contains(filter.Note));

        if (filter.Statuses != null && filter.Statuses.Any())
        {
            // The status numbers are cast to the enum, so Contains can compare them with the
            // Status column. A null or empty list applies no status filter.
            var typeEnums = filter.Statuses.Select(x => (SalesInvoiceStatus)x).ToList();
            query = query.Where(x => typeEnums.Contains(x.Status));
        }

        // Keeps invoices with a positive credit amount that are neither drafts nor canceled. A
        // null or false flag leaves the query unchanged.
        if (filter.IsCreditOnly == true)
            query = query.Where(x => x.CreditAmount > 0 && x.Status != SalesInvoiceStatus.Draft && x.Status != SalesInvoiceStatus.Canceled);

        // Both date bounds, like the amount bounds below, are inclusive.
        if (filter.DateFrom.HasValue)
            query = query.Where(x => x.CreatedAt >= filter.DateFrom.Value);
        if (filter.DateTo.HasValue)
            query = query.Where(x => x.CreatedAt <= filter.DateTo.Value);

        if (filter.FinalizedAtFrom.HasValue)
            query = query.Where(x => x.FinalizedAt >= filter.FinalizedAtFrom.Value);
        if (filter.FinalizedAtTo.HasValue)
            query = query.Where(x => x.FinalizedAt <= filter.FinalizedAtTo.Value);

        if (filter.FinalAmountFrom.HasValue)
            query = query.Where(x => x.FinalAmount >= filter.FinalAmountFrom.Value);
        if (filter.FinalAmountTo.HasValue)
            query = query.Where(x => x.FinalAmount <= filter.FinalAmountTo.Value);

        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The sort key is lower-cased, so matching is case-insensitive. An unknown key falls
            // back to ordering by id, the same as when no key is given.
            switch (filter.SortBy.ToLower())
            {
                case "finalamount":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.FinalAmount) : query.OrderBy(x => x.FinalAmount);
                    break;

                case "createdat":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.CreatedAt) : query.OrderBy(x => x.CreatedAt);
                    break;

                case "invoicecode":
                    query = filter.SortDescending ? query.OrderByDescending(x => x.InvoiceCode) : query.OrderBy(x => x.InvoiceCode);
                    break;

                default:
                    query = filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id);
                    break;
            }
        }
        else
        {
            query = filter.SortDescending ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id);
        }

        // Every matching id is loaded, so the total is simply the list length and paging runs in
        // memory.
        var allIds = await query.Select(x => x.Id).ToListAsync(cancellationToken);
        int totalCount = allIds.Count;

        // For example, Page 3 with PageSize 20 skips 40 ids and takes the next 20. With 45 matches
        // that leaves 5 ids.
        var pagedIds = allIds
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToList();

        // A page past the end returns the total count with no data and skips the second query.
        if (!pagedIds.Any())
            return new PagedResultDto<SalesInvoiceListDto> { TotalCount = totalCount, Page = filter.Page, PageSize = filter.PageSize };

        var entities = await _dbContext.SalesInvoices
            .Include(x => x.Customer).ThenInclude(c => c.Person)
            .Where(x => pagedIds.Contains(x.Id))
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // The second query gives no ordering guarantee, so joining from pagedIds restores the
        // sorted order before each invoice is mapped with the completed-person id.
        var items = pagedIds.Join(entities, id => id, r => r.Id, (id, r) => r).ToList().Select(x => MapToListDto(x, completedPersonId)).ToList();

        return new PagedResultDto<SalesInvoiceListDto>
        {
            Data = items,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }
}
