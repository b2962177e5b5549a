/*
 * Returns one page of system bank accounts, each with a balance built from two sources: the legacy
 * ParDar table, read with Dapper over a separate SQL connection, and the newer
 * FinancialTransactions set read through _dbContext. The account filters and sort are applied in
 * EF Core, then the page is cut in memory from the full list of matching ids. Legacy sums are
 * taken per HesabNo, which is matched against the account LegacyId. Rows queued in
 * SyncDeleteQueues are then subtracted from those sums. Finally each account's successful,
 * undeleted new-engine transactions are added or subtracted according to their direction.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class BankStatementService : IBankStatementService
{
    public async Task<PagedResultDto<BankAccountBalanceDto>> GetBankBalancesAsync(SystemBankAccountFilterDto filter, CancellationToken ct)
    {
        // The listing query is read-only, so change tracking is turned off. Each filter below
        // narrows it further with AND.
        var query = _dbContext.SystemBankAccounts.AsNoTracking().AsQueryable();

        // Apply filters
        if (!string.IsNullOrWhiteSpace(filter.Title))
            query = query.Where(b => b.Title != null && b.Title.Contains(filter.Title));

        if (!string.IsNullOrWhiteSpace(filter.AccountNumber))
            query = query.Where(b => b.AccountNumber.Contains(filter.AccountNumber));

        if (!string.IsNullOrWhiteSpace(filter.CardNumber))
            query = query.Where(b => b.CardNumber.Contains(filter.CardNumber));

        if (!string.IsNullOrWhiteSpace(filter.Iban))
            query = query.Where(b => b.Iban.Contains(filter.Iban));

        if (!string.IsNullOrWhiteSpace(filter.BranchName))
            query = query.Where(b => b.BranchName != null && b.BranchName.Contains(filter.BranchName));

        // Unlike the text filters, which match substrings through Contains, LegacyId must match
        // exactly.
        if (filter.LegacyId.HasValue)
            query = query.Where(b => b.LegacyId == filter.LegacyId.Value);

        if (filter.BankIds != null && filter.BankIds.Any())
        {
            // The incoming integers are cast to the IranianBank enum so the in-memory list can be
            // compared with BankId inside the translated query.
            var bankIds = filter.BankIds.Select(id => (IranianBank)id).ToList();
            query = query.Where(b => bankIds.Contains(b.BankId));
        }

        // Apply sorting
        if (!string.IsNullOrWhiteSpace(filter.SortBy))
        {
            // The sort key is matched case-insensitively. "bankname" orders by the numeric BankId,
            // not by the display name shown in the result. Any unknown key falls back to LegacyId
            // and still honours SortDescending.
            query = filter.SortBy.ToLower() switch
            {
                "legacyid" => filter.SortDescending ? query.OrderByDescending(p => p.LegacyId) : query.OrderBy(p => p.LegacyId),
                "title" => filter.SortDescending ? query.OrderByDescending(p => p.Title) : query.OrderBy(p => p.Title),
                "bankname" => filter.SortDescending ? query.OrderByDescending(p => p.BankId) : query.OrderBy(p => p.BankId),
                "accountnumber" => filter.SortDescending ? query.OrderByDescending(p => p.AccountNumber) : query.OrderBy(p => p.AccountNumber),
                "branchname" => filter.SortDescending ? query.OrderByDescending(p => p.BranchName) : query.OrderBy(p => p.BranchName),
                _ => filter.SortDescending ? query.OrderByDescending(p => p.LegacyId) : query.OrderBy(p => p.LegacyId)
            };
        }
        else
        {
            // With no sort key the order is ascending LegacyId, so paging is stable between calls.
            query = query.OrderBy(p => p.LegacyId);
        }

        // We fetch the IDs for the page to calculate the balance only for these accounts
        var allIds = await query.Select(x => x.Id).ToListAsync(ct);
        // The total comes from the id list already in memory, so no separate COUNT query is sent.
        var totalCount = allIds.Count;
        // Paging is one-based. For example, Page 3 with PageSize 20 skips 40 ids and takes the
        // next 20.
        var pagedIds = allIds.Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize).ToList();

        // If the page is past the end, the result carries the total and paging values but Data is
        // never set.
        if (!pagedIds.Any())
        {
            return new PagedResultDto<BankAccountBalanceDto>
            {
                TotalCount = totalCount,
                Page = filter.Page,
                PageSize = filter.PageSize
            };
        }

        // The database does not return these entities in pagedIds order. The join further down
        // restores the sorted order.
        var pageBanks = await _dbContext.SystemBankAccounts.Where(b => pagedIds.Contains(b.Id)).ToListAsync(ct);
        var results = new List<BankAccountBalanceDto>();

        // Calculate legacy balances (ParDar) for these specific accounts
        var legacyIds = pageBanks.Where(b => b.LegacyId.HasValue).Select(b => b.LegacyId!.Value).ToList();
        // Keyed by legacy HesabNo (the account LegacyId), not by the new account Id.
        var legacyBalances = new Dictionary<int, decimal>();
        if (legacyIds.Any())
        {
            // The connection is disposed when this block exits, after both the balance query and
            // the deleted-row query have run on it.
            var connectionString = _legacyFactory.GetLatestDatabaseConnection();
            using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);
            
            // Both halves compute the sum of Bes minus the sum of Bed, grouped by HesabNo. The
            // first half excludes the two TypePar values it names and the second half keeps only
            // those. Both apply the same Pass conditions, so one HesabNo can come back in up to
            // two rows.
            var sql = @"
                SELECT 
                    HesabNo, 
                    SUM(ISNULL(Bes,0)) - SUM(ISNULL(Bed,0)) as Balance
                FROM ParDar 
                WHERE HesabNo IN @HesabNos 
                  AND TypePar <> N'دريافت چك' AND TypePar <> N'پرداخت چك' 
                  AND ((NOT (TypePar IN (N'دريافت چك', N'پرداخت چك', N'خرج چك'))) OR (Pass = N'شده')) 
                  AND (ISNULL(Pass, '') <> N'برگشت')
                GROUP BY HesabNo
                
                UNION ALL
                
                SELECT 
                    HesabNo, 
                    SUM(ISNULL(Bes,0)) - SUM(ISNULL(Bed,0)) as Balance
                FROM ParDar 
                WHERE HesabNo IN @HesabNos 
                  AND (TypePar = N'دريافت چك' OR TypePar = N'پرداخت چك')
                  AND ((NOT (TypePar IN (N'دريافت چك', N'پرداخت چك', N'خرج چك'))) OR (Pass = N'شده')) 
                  AND (ISNULL(Pass, '') <> N'برگشت')
                GROUP BY HesabNo";
            
            // Dapper expands the HesabNos list into the IN clause. Rows are dynamic, so HesabNo
            // and Balance are converted when assigned below.
            var rows = await conn.QueryAsync(sql, new { HesabNos = legacyIds });
            foreach (var row in rows)
            {
                int hesabNo = row.HesabNo;
                decimal rowBalance = row.Balance;
                // This merges the two union halves. For example, rows of 1,000 and -200 for one
                // HesabNo give 800.
                if (legacyBalances.ContainsKey(hesabNo))
                {
                    legacyBalances[hesabNo] += rowBalance;
                }
                else
                {
                    legacyBalances[hesabNo] = rowBalance;
                }
            }
            
            // Apply Tombstone Overrides: subtract ghost transactions
            var deletedIds = await _dbContext.SyncDeleteQueues
                .Where(qu => qu.EntityType == "ParDar" || qu.EntityType == "InternalTransfer")
                .Select(qu => qu.LegacyId)
                .ToListAsync(ct);

            // The deleted ids cover every queued ParDar and InternalTransfer entry, not just this
            // page's accounts, and they are matched against the ParDar [auto] column.
            if (deletedIds.Any())
            {
                var ghostSql = @"
                    SELECT 
                        HesabNo, 
                        SUM(ISNULL(Bes,0)) - SUM(ISNULL(Bed,0)) as Balance
                    FROM ParDar 
                    WHERE [auto] IN @DeletedIds
                      AND ((NOT (TypePar IN (N'دريافت چك', N'پرداخت چك', N'خرج چك'))) OR (Pass = N'شده'))
                      AND (ISNULL(Pass, '') <> N'برگشت')
                    GROUP BY HesabNo";
                // No HesabNo filter applies here, so the rows may include other accounts.
                var ghostRows = await conn.QueryAsync(ghostSql, new { DeletedIds = deletedIds });
                foreach (var row in ghostRows)
                {
                    int hesabNo = row.HesabNo;
                    decimal ghostBalance = row.Balance;
                    // Only accounts already holding a legacy sum are adjusted. Rows for accounts
                    // outside the page, or with no live legacy sum, are ignored.
                    if (legacyBalances.ContainsKey(hesabNo))
                    {
                        legacyBalances[hesabNo] -= ghostBalance;
                    }
                }
            }
        }

        // New calculation engine (Quanobex FinTrans)
        var allTransactions = await _dbContext.FinancialTransactions
            .Where(t => (pagedIds.Contains(t.SystemBankAccountId ?? 0) || pagedIds.Contains(t.DestinationBankAccountId ?? 0))
                        && (t.LegacyPardarId <= 0 || t.LegacyPardarId == null)
                        && t.Status == PaymentStatus.Success
                        && !t.IsDeleted)
            .ToListAsync(ct);
        
        // Card-terminal payments reach the balance through the legacy daily totals, as in the
        // statement, so they are left out here.
        allTransactions.RemoveAll(t => t.Method == PaymentMethod.Pos);
        // Cheque transactions count only once passed. Every other cheque status is dropped before
        // summing.
        allTransactions.RemoveAll(t => (t.Method == PaymentMethod.Cheque) 
            && t.ChequeStatus != ChequeStatus.Passed);

        // Joining from pagedIds keeps the sort order chosen above, because LINQ Join yields
        // results in the order of its outer sequence.
        foreach (var bank in pagedIds.Join(pageBanks, id => id, r => r.Id, (id, r) => r).ToList())
        {
            decimal balance = 0;
            
            // Add legacy balance
            if (bank.LegacyId.HasValue && legacyBalances.TryGetValue(bank.LegacyId.Value, out var legacyBal))
            {
                // An account with no LegacyId, or with no ParDar rows, starts from zero.
                balance += legacyBal;
            }

            // ... then apply new engine transactions
            var bankTransactions = allTransactions.Where(t => 
                t.SystemBankAccountId == bank.Id || 
                t.DestinationBankAccountId == bank.Id
            ).ToList();

            // A transaction is included if the account is either its source or its destination, so
            // the direction check below decides which side it affects.
            foreach (var t in bankTransactions)
            {
                // A transfer of 500 from account A to account B gives A -500 and B +500. If source
                // and destination are the same account, the two lines cancel out.
                if (t.Direction == TransactionDirection.InternalTransfer)
                {
                    // For transfers, we count the movement between the two specific accounts
                    if (t.SystemBankAccountId == bank.Id) balance -= t.Amount;    // Money out of source
                    if (t.DestinationBankAccountId == bank.Id) balance += t.Amount; // Money into destination
                }
                else
                {
                    // Standard transactions only carry SystemBankAccountId
                    if (t.Direction == TransactionDirection.Payment && t.SystemBankAccountId == bank.Id) balance -= t.Amount;
                    // Any other direction, or a destination-only match on a non-transfer, leaves
                    // the balance unchanged.
                    if (t.Direction == TransactionDirection.Receipt && t.SystemBankAccountId == bank.Id) balance += t.Amount;
                }
            }

            // A null Title or BranchName is returned as an empty string. BankName comes from the
            // enum's display name.
            results.Add(new BankAccountBalanceDto
            {
                AccountId = bank.Id,
                Title = bank.Title ?? "",
                BankId = (int)bank.BankId,
                BankName = bank.BankId.GetDisplayName(),
                AccountNumber = bank.AccountNumber,
                CardNumber = bank.CardNumber,
                Iban = bank.Iban,
                BranchName = bank.BranchName ?? "",
                LegacyId = bank.LegacyId,
                Balance = balance
            });
        }

        // Page and PageSize are returned as received, alongside the count of all matching
        // accounts.
        return new PagedResultDto<BankAccountBalanceDto>
        {
            Data = results,
            TotalCount = totalCount,
            Page = filter.Page,
            PageSize = filter.PageSize
        };
    }
}
