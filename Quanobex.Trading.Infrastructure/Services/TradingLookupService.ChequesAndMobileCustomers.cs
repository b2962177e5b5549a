/*
 * Provides two lookup searches for this partial service, both reading without change tracking. The
 * cheque search loads received, successful, available cheques, drops any that another transaction
 * references as its source, then filters by term in memory. The customer search excludes the
 * cash-sales person, matches name, mobile or legacy code in the database query, and passes the
 * results to SortLookupResults.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.Lookups;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Enums;
using System.Text.Json;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingLookupService : ITradingLookupService
{
    public async Task<List<LookupItemDto>> SearchAvailableChequesAsync(string term, CancellationToken cancellationToken = default)
    {
        // Every qualifying cheque is loaded before term filtering, because the term is matched
        // against the composed title, which is built in memory.
        var transactions = await _dbContext.FinancialTransactions
            .Include(x => x.Person)
            .Include(x => x.ShipperSource) // لود کردن منبع حمل‌کننده
            .AsNoTracking()
            .Where(x => x.Direction == TransactionDirection.Receipt &&
                        x.Method == PaymentMethod.Cheque &&
                        x.Status == PaymentStatus.Success &&
                        x.ChequeStatus == ChequeStatus.Available)
            .ToListAsync(cancellationToken);

        // چک‌هایی که خرج شده‌اند را حذف کن
        var endorsedLocalIds = await _dbContext.FinancialTransactions
            .Where(x => x.SourceTransactionId != null)
            .Select(x => x.SourceTransactionId.Value)
            .ToListAsync(cancellationToken);

        // A cheque whose Id appears as any transaction's SourceTransactionId counts as already
        // spent and is left out.
        var validCheques = transactions.Where(x => !endorsedLocalIds.Contains(x.Id)).ToList();

        var items = new List<LookupItemDto>();
        foreach (var cheque in validCheques)
        {
            // The display name falls back from issuer name to person, then to shipper source, then
            // to the fixed unknown label.
            var title = $"{cheque.ChequeIssuerName ?? cheque.Person?.FullName ?? cheque.ShipperSource?.Title ?? "نامشخص"} - چک {cheque.ChequeNumber}";
            var subTitle = $"تاریخ: {cheque.ChequeDueDate?.ToPersianDateString("/") ?? "-"} | {cheque.ChequeBankName ?? ""} {cheque.ChequeBranchName ?? ""}";

            if (!string.IsNullOrWhiteSpace(term))
            {
                // Matching is a plain substring check, so term "50" matches an amount of 150000 as
                // well as any title containing "50".
                if (!title.Contains(term) && !cheque.Amount.ToString().Contains(term))
                    continue;
            }

            // The amount goes in ExtraData in invariant culture so callers can parse it whatever
            // the server culture is.
            items.Add(new LookupItemDto
            {
                Id = cheque.Id,
                Title = title,
                SubTitle = subTitle,
                ExtraData = cheque.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture) // در ExtraData مقدار مالی چک را قرار می‌دهیم
            });
        }

        return items;
    }

    public async Task<List<LookupItemDto>> SearchCustomersWithMobileAsync(string term, CancellationToken cancellationToken = default)
    {
        // The cash-sales code's Id is compared with Person.LegacyId to keep that customer out of
        // results.
        var cashSalesCode = await GetCashSalesCodeAsync(cancellationToken);

        var query = _dbContext.Customers
            .Include(c => c.Person)
            .AsNoTracking()
            .Where(c => c.Person.LegacyId != cashSalesCode.Id);

        if (!string.IsNullOrWhiteSpace(term))
        {
            // When term is not numeric, isNumber is false, so the legacyId of 0 never matches
            // anything.
            bool isNumber = int.TryParse(term, out int legacyId);
            query = query.Where(c => c.Person.FullName.Contains(term) || 
                                     c.Person.Mobile.Contains(term) || 
                                     (isNumber && c.Person.LegacyId == legacyId));
        }

        // SubTitle joins the code and mobile, and ExtraData is JSON with categoryId, mobile and
        // personId for the caller.
        var rawResults = await query
            .Select(c => new LookupItemDto
            {
                Id = c.Id,
                Title = c.Person.FullName,
                SubTitle = (c.Person.LegacyId > 0 ? $"کد: {c.Person.LegacyId}" : "") +
                           (!string.IsNullOrWhiteSpace(c.Person.Mobile) ? $" | {c.Person.Mobile}" : ""),
                ExtraData = System.Text.Json.JsonSerializer.Serialize(new { categoryId = c.CategoryId, mobile = c.Person.Mobile, personId = c.PersonId })
            })
            .ToListAsync(cancellationToken);
        return SortLookupResults(rawResults, term, false);
    }
}
