/*
 * Builds a bank statement for the selected system bank accounts by merging rows from the legacy
 * ParDar table, read with Dapper over a raw SQL connection, with successful local financial
 * transactions read through the EF Core context. Legacy rows that a non-deleted POS transaction
 * points at are rolled up into one line per legacy date, and legacy ids found in SyncDeleteQueues
 * are dropped. All items are sorted by Persian date string, creation time and Id. They are then
 * walked once to sum totals and a running balance that starts from an opening balance computed
 * from legacy rows only. Each reconciled item closes a numbered stage group, and any items after
 * the last reconciled one form an unreconciled group. Only one group, picked by
 * filter.GroupUidToLoad, gets full detail rows with their own running balance.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.DTOs.Settings;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Data;
using System.Globalization;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class BankStatementService : IBankStatementService
{
    /// <summary>
    /// Reads the database several times and keeps one legacy connection open until the method
    /// returns, because the listing, the opening balance and the detail query all reuse it.
    /// </summary>
    public async Task<BankStatementReportDto> GetStatementAsync(BankStatementFilterDto filter, CancellationToken ct)
    {
        // A null or empty SystemBankAccountIds means every system bank account. The resulting
        // accountIds then filters linked accounts, reconciliations, local transactions and the
        // debit/credit side of internal transfers.
        var accountIds = filter.SystemBankAccountIds is not null && filter.SystemBankAccountIds.Any() 
            ? filter.SystemBankAccountIds 
            : await _dbContext.SystemBankAccounts.Select(b => b.Id).ToListAsync(ct);

        // Only accounts with a positive LegacyId map to a legacy HesabNo. If none of the chosen
        // accounts is linked, an empty report is returned, even when local transactions exist for
        // those accounts.
        var localAccounts = await _dbContext.SystemBankAccounts
            .Where(b => accountIds.Contains(b.Id) && b.LegacyId != null && b.LegacyId > 0)
            .ToListAsync(ct);

        if (!localAccounts.Any())
            return new BankStatementReportDto();

        var validLegacyLinkedIds = localAccounts.Select(b => b.LegacyId!.Value).ToList();

        // Reconciliation rows decide which legacy ParDar ids and which local transaction ids count
        // as reconciled. Both id lists become hash sets so the per-item lookups below run in
        // constant time.
        var localReconciledParDarIds = await _dbContext.SystemBankAccountReconciliations
            .Where(r => accountIds.Contains(r.SystemBankAccountId) && r.LegacyPardarId != null)
            .Select(r => r.LegacyPardarId!.Value)
            .ToListAsync(ct);
        var validLegacyParDarIds = new HashSet<int>(localReconciledParDarIds);

        var localReconciledFinancialIds = await _dbContext.SystemBankAccountReconciliations
            .Where(r => accountIds.Contains(r.SystemBankAccountId) && r.FinancialTransactionId != null)
            .Select(r => r.FinancialTransactionId!.Value)
            .ToListAsync(ct);
        var validLocalReconciledIds = new HashSet<int>(localReconciledFinancialIds);

        // 1. Fetch Legacy Transactions
        var connectionString = _legacyFactory.GetLatestDatabaseConnection();
        using var legacyConnection = new SqlConnection(connectionString);
        await legacyConnection.OpenAsync(ct);

        // Calculate date string boundaries for legacy date filtering (Datevosol)
        string fromLegacyDate = filter.DateFrom.HasValue ? filter.DateFrom.Value.ToPersianDateString("/") : "0000/00/00";
        string toLegacyDate = filter.DateTo.HasValue ? filter.DateTo.Value.ToPersianDateString("/") : "9999/99/99";

        // The first branch takes rows whose TypePar is not one of the two values listed in the
        // second branch, dated by DateC. The second branch takes only those two TypePar values,
        // only when Pass equals the listed value, and dates them by Datevosol. A row can satisfy
        // at most one branch. A null CDate becomes 2000-01-01.
        var legacyQuery = @"
            SELECT [auto] as Id, ISNULL(CDate, '2000-01-01') as CreatedAt, DateC as TransactionDate, ISNULL(Bed, 0) as Debit, ISNULL(Bes, 0) as Credit FROM ParDar
            WHERE HesabNo IN @HesabNos AND DateC >= @FromDate AND DateC <= @ToDate
              AND TypePar NOT IN (N'دريافت چك', N'پرداخت چك') AND (TypePar <> N'خرج چك' OR Pass = N'شده') AND ISNULL(Pass, '') <> N'برگشت'
            UNION ALL
            SELECT [auto] as Id, ISNULL(CDate, '2000-01-01') as CreatedAt, ISNULL(Datevosol, '0000/00/00') as TransactionDate, ISNULL(Bed, 0) as Debit, ISNULL(Bes, 0) as Credit FROM ParDar
            WHERE HesabNo IN @HesabNos AND Datevosol >= @FromDate AND Datevosol <= @ToDate
              AND TypePar IN (N'دريافت چك', N'پرداخت چك') AND Pass = N'شده' AND ISNULL(Pass, '') <> N'برگشت';
        ";

        // Dapper expands the HesabNos list into one parameter per element for the IN clause.
        // FromDate and ToDate are compared as strings against DateC or Datevosol.
        var rawLegacyTransactions = await legacyConnection.QueryAsync<RawLightTrx>(legacyQuery, new { HesabNos = validLegacyLinkedIds, FromDate = fromLegacyDate, ToDate = toLegacyDate });
        var rawLegacyList = rawLegacyTransactions.ToList();

        // Ids queued under either entity type go into one list, so a ParDar row is dropped
        // whenever its Id matches, whichever type queued it.
        var deletedLegacyIds = await _dbContext.SyncDeleteQueues
            .Where(q => q.EntityType == "ParDar" || q.EntityType == "InternalTransfer")
            .Select(q => q.LegacyId)
            .ToListAsync(ct);

        // This POS query is not limited to the selected accounts. Any ParDar id referenced as
        // either legacy id of any non-deleted POS transaction leaves the normal list and goes into
        // the per-day aggregation.
        var aggregatedPosIds = new HashSet<int>();
        var posTransactions = await _dbContext.FinancialTransactions
            .Where(t => t.Method == PaymentMethod.Pos && !t.IsDeleted)
            .Select(t => new { t.LegacyPardarId, t.LegacyPardarId2 })
            .ToListAsync(ct);
            
        using (var enumerator = posTransactions.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var posTransaction = enumerator.Current;
                // The property pattern "is > 0" skips both null and non-positive ids.
                if (posTransaction.LegacyPardarId is > 0)
                    aggregatedPosIds.Add((int)posTransaction.LegacyPardarId);
                if (posTransaction.LegacyPardarId2 is > 0)
                    aggregatedPosIds.Add((int)posTransaction.LegacyPardarId2);
            }
        }

        var lightItems = new List<LightTrx>();

        // The normal list excludes deleted and aggregated ids, while the loop below takes
        // aggregated ids that are not deleted. Each remaining legacy row therefore takes exactly
        // one of the two paths.
        var normalLegacyTx = rawLegacyList.Where(x => 
            !deletedLegacyIds.Contains(x.Id) && !aggregatedPosIds.Contains(x.Id)).ToList();

        // Process aggregated POS by day
        var aggPosMap = new Dictionary<string, LightTrx>();
        var persianCalendar = new PersianCalendar();
        // Rows are grouped by the raw TransactionDate string, so all aggregated rows sharing one
        // legacy date merge into a single line.
        foreach (var rawTx in rawLegacyList.Where(x => aggregatedPosIds.Contains(x.Id) && !deletedLegacyIds.Contains(x.Id)))
        {
            if (!aggPosMap.TryGetValue(rawTx.TransactionDate, out var aggTx))
            {
                DateTime legacyDateForAdd;
                try
                {
                    // The string is read as a Persian year/month/day. Any failure falls back to
                    // the row's CreatedAt: a malformed string, the "0000/00/00" fallback from the
                    // query (year 0 is out of range for PersianCalendar), or other out-of-range
                    // parts.
                    var parts = rawTx.TransactionDate.Split('/');
                    legacyDateForAdd = persianCalendar.ToDateTime(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), 0, 0, 0, 0);
                }
                catch
                {
                    legacyDateForAdd = rawTx.CreatedAt;
                }
                
                // The aggregated line is dated one day after the legacy date. Example: rows dated
                // 1402/05/10 give TransactionDate "1402/05/11" and CreatedAt 00:01 on that day,
                // while the Uid keeps the original date as "AggPos_14020510".
                var createdAtLocal = legacyDateForAdd.AddDays(1);
                var pCreatedAt = $"{persianCalendar.GetYear(createdAtLocal):0000}/{persianCalendar.GetMonth(createdAtLocal):00}/{persianCalendar.GetDayOfMonth(createdAtLocal):00}";

                // The aggregate starts at zero amounts and reconciled. Each merged row adds its
                // amounts and clears the flag if it is not a reconciled legacy id, so the line
                // counts as reconciled only when every member is. Id stays 0.
                aggTx = new LightTrx
                {
                    Uid = "AggPos_" + rawTx.TransactionDate.Replace("/", ""),
                    TransactionDate = pCreatedAt,
                    CreatedAt = new DateTime(createdAtLocal.Year, createdAtLocal.Month, createdAtLocal.Day, 0, 1, 0),
                    Debit = 0,
                    Credit = 0,
                    IsLegacy = true,
                    IsReconciled = true,
                    IsAggregatedPos = true,
                    AggregatedIds = new List<int>()
                };
                aggPosMap[rawTx.TransactionDate] = aggTx;
            }

            aggTx.Credit += rawTx.Credit;
            aggTx.Debit += rawTx.Debit;
            aggTx.AggregatedIds.Add(rawTx.Id);
            if (!validLegacyParDarIds.Contains(rawTx.Id))
            {
                aggTx.IsReconciled = false;
            }
        }

        // Add normal legacy
        foreach (var rawTx in normalLegacyTx)
        {
            lightItems.Add(new LightTrx
            {
                Uid = "Legacy_" + rawTx.Id,
                Id = rawTx.Id,
                TransactionDate = rawTx.TransactionDate,
                CreatedAt = rawTx.CreatedAt,
                Debit = rawTx.Debit,
                Credit = rawTx.Credit,
                IsLegacy = true,
                IsReconciled = validLegacyParDarIds.Contains(rawTx.Id),
                IsAggregatedPos = false
            });
        }

        // The aggregates are appended after the normal legacy items. Final order comes from the
        // sort below, and the stable sort keeps this insertion order among full ties.
        lightItems.AddRange(aggPosMap.Values);

        // Local Transactions (Local)
        var localTransactions = await _dbContext.FinancialTransactions
            .Where(t => (accountIds.Contains(t.SystemBankAccountId ?? 0) || accountIds.Contains(t.DestinationBankAccountId ?? 0)) &&
                       (t.LegacyPardarId == null || t.LegacyPardarId <= 0) &&
                       t.Status == PaymentStatus.Success &&
                       !t.IsDeleted)
            .Select(t => new {
                t.Id,
                t.CreatedAt,
                t.TransactionDate,
                t.Amount,
                t.Direction,
                t.SystemBankAccountId,
                t.DestinationBankAccountId,
                t.Method,
                t.ChequeStatus,
                t.SettlementDate
            })
            .ToListAsync(ct);

        // Every local POS transaction is removed, and cheques stay only once Passed.
        // EndorsedCheque is not filtered by cheque status.
        localTransactions.RemoveAll(t => t.Method == PaymentMethod.Pos);
        localTransactions.RemoveAll(t => (t.Method == PaymentMethod.Cheque) && t.ChequeStatus != ChequeStatus.Passed);

        var localLightItems = new List<LightTrx>();
        foreach (var tx in localTransactions)
        {
            // A cheque with a SettlementDate is dated by it, the same way the second legacy branch
            // uses Datevosol. All other transactions use TransactionDate.
            var dateObj = (tx.Method == PaymentMethod.Cheque) && tx.SettlementDate != null 
                ? tx.SettlementDate.Value 
                : tx.TransactionDate;
            var pDate = dateObj.ToPersianDateString("/");

            // Applies the same string bounds as the legacy query, so local and legacy items share
            // one date window.
            if (string.Compare(pDate, fromLegacyDate) < 0 || string.Compare(pDate, toLegacyDate) > 0)
                continue;

            decimal debit = 0;
            decimal credit = 0;

            // For a transfer, leaving a selected account is a debit and arriving at one is a
            // credit. If both accounts are selected, both are set: a 500 transfer from A to B
            // gives Debit 500 and Credit 500, and the balance is unchanged.
            if (tx.Direction == TransactionDirection.InternalTransfer)
            {
                if (tx.SystemBankAccountId is not null && accountIds.Contains(tx.SystemBankAccountId.Value))
                    debit = tx.Amount;
                if (tx.DestinationBankAccountId is not null && accountIds.Contains(tx.DestinationBankAccountId.Value))
                    credit = tx.Amount;
            }
            else
            {
                // A receipt is booked as Bes (credit) and a payment as Bed (debit), as the legacy
                // gateway writes them.
                if (tx.Direction == TransactionDirection.Receipt)
                    credit = tx.Amount;
                else if (tx.Direction == TransactionDirection.Payment)
                    debit = tx.Amount;
            }

            // Skips items with nothing on a selected side, such as a zero amount or a direction
            // other than the three handled.
            if (debit == 0 && credit == 0)
                continue;

            localLightItems.Add(new LightTrx
            {
                Uid = "Local_" + tx.Id,
                Id = tx.Id,
                CreatedAt = tx.CreatedAt,
                TransactionDate = pDate,
                Debit = debit,
                Credit = credit,
                IsLegacy = false,
                IsReconciled = validLocalReconciledIds.Contains(tx.Id)
            });
        }

        lightItems.AddRange(localLightItems);

        // Sorts by Persian date string, then CreatedAt, then Id. Aggregated POS lines have Id 0,
        // so they sort before other items that tie on date and CreatedAt. Legacy and local ids
        // come from different tables and may be equal; OrderBy is stable, so such ties keep
        // insertion order: normal legacy, then aggregated, then local.
        var sortedItems = lightItems
            .OrderBy(x => x.TransactionDate)
            .ThenBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .ToList();

        // Calculate Previous Balance
        var sqlPrevLegacy = @"
            SELECT ISNULL(SUM(ISNULL(Bes,0)) - SUM(ISNULL(Bed,0)), 0) FROM ParDar WHERE HesabNo IN @HesabNos AND DateC < @FromDate AND TypePar NOT IN (N'دريافت چك', N'پرداخت چك') AND (TypePar <> N'خرج چك' OR Pass = N'شده') AND ISNULL(Pass, '') <> N'برگشت';
            SELECT ISNULL(SUM(ISNULL(Bes,0)) - SUM(ISNULL(Bed,0)), 0) FROM ParDar WHERE HesabNo IN @HesabNos AND Datevosol < @FromDate AND TypePar IN (N'دريافت چك', N'پرداخت چك') AND Pass = N'شده' AND ISNULL(Pass, '') <> N'برگشت';
        ";

        // The opening balance is Bes minus Bed over legacy rows dated before FromDate, using the
        // same two branch filters as the listing. The delete queue and POS aggregation are not
        // applied, and local transactions are not included. With no DateFrom the bound is
        // "0000/00/00", so the balance is 0.
        decimal previousBalance = 0;
        // The batch returns one scalar per SELECT. Both are read in order and added together.
        using (var multiPrev = await legacyConnection.QueryMultipleAsync(sqlPrevLegacy, new { HesabNos = validLegacyLinkedIds, FromDate = fromLegacyDate }))
        {
            var chequeBal = await multiPrev.ReadSingleAsync<decimal>();
            var otherBal = await multiPrev.ReadSingleAsync<decimal>();
            previousBalance = chequeBal + otherBal;
        }

        var currentBalance = previousBalance;
        decimal totalDebit = 0;
        decimal totalCredit = 0;

        var groups = new List<BankStatementGroupDto>();
        // IsSummary marks each group as a summary row. A fresh group is started after every
        // reconciled item.
        var currentGroup = new BankStatementGroupDto { IsSummary = true };
        // Stage numbers start at 1 and grow only when a group is closed, so Uids run group_1,
        // group_2, and so on.
        int stageCount = 1;

        // One pass computes totals and the running balance and cuts groups. Each reconciled item
        // closes the current group with the balance after that item. Example: U1, U2, R3, U4 gives
        // group_1 holding three items with the balance after R3, then an unreconciled group
        // holding U4.
        foreach (var item in sortedItems)
        {
            totalDebit += item.Debit;
            totalCredit += item.Credit;
            currentBalance += item.Credit - item.Debit;

            currentGroup.LightItems.Add(item);

            if (item.IsReconciled)
            {
                currentGroup.Uid = $"group_{stageCount}";
                // The "O" format is the round-trip ISO 8601 form, which the detail rows also use
                // for CreatedAt.
                currentGroup.CreatedAt = item.CreatedAt.ToString("O");
                currentGroup.TransactionDate = item.TransactionDate;
                currentGroup.TransactionType = $"تراز مرحله {stageCount}";
                currentGroup.Description = $"شامل {currentGroup.LightItems.Count} تراکنش";
                currentGroup.Balance = currentBalance;
                currentGroup.IsReconciled = true;
                currentGroup.ReconcileItemUid = item.Uid;

                groups.Add(currentGroup);
                currentGroup = new BankStatementGroupDto { IsSummary = true };
                stageCount++;
            }
        }

        // Items after the last reconciled item go into the unreconciled group. That group is
        // non-empty only when the last sorted item is unreconciled, so the last item always
        // belongs to it and supplies its dates.
        if (currentGroup.LightItems.Any())
        {
            currentGroup.Uid = "group_unreconciled";
            currentGroup.CreatedAt = sortedItems.Last().CreatedAt.ToString("O");
            currentGroup.TransactionDate = sortedItems.Last().TransactionDate;
            currentGroup.TransactionType = "تراکنش‌های تراز نشده";
            currentGroup.Description = $"شامل {currentGroup.LightItems.Count} تراکنش جدید";
            currentGroup.Balance = currentBalance;
            currentGroup.IsReconciled = false;

            groups.Add(currentGroup);
        }

        // Load full sub-transaction details for target group
        string requestedGroupUid = filter.GroupUidToLoad ?? "group_unreconciled";
        // An unknown Uid falls back to the last group. When GroupUidToLoad is null and every group
        // is reconciled, no "group_unreconciled" exists, so the last stage loads. With no items
        // there are no groups and no details are loaded.
        var targetGroup = groups.FirstOrDefault(g => g.Uid == requestedGroupUid) ?? groups.LastOrDefault();
        if (targetGroup is not null && targetGroup.LightItems.Any())
        {
            targetGroup.SubTransactions = new List<BankStatementItemDto>();

            // LightItems are cast back to LightTrx to recover source and Id. Aggregated POS lines
            // have no detail query; they are built from the LightTrx itself further down.
            var legacyIds = targetGroup.LightItems.Cast<LightTrx>().Where(x => x.IsLegacy && !x.IsAggregatedPos).Select(x => x.Id).ToList();
            var localIds = targetGroup.LightItems.Cast<LightTrx>().Where(x => !x.IsLegacy).Select(x => x.Id).ToList();

            var detailedLegacyMap = new Dictionary<int, BankStatementItemDto>();
            if (legacyIds.Any())
            {
                // The server query is narrowed by the Id range and the linked HesabNos, then
                // trimmed in memory to the exact ids. Example: ids 100 and 105 fetch rows 100
                // through 105, but only those two are kept.
                int minId = legacyIds.Min();
                int maxId = legacyIds.Max();
                var validLegacyIds = new HashSet<int>(legacyIds);

                var legacyDetailedQuery = @"
                    SELECT [auto] as LegacyPardarId, 
                           ISNULL(CONVERT(VARCHAR(30), CDate, 126), '2000-01-01T00:00:00') as CreatedAt,
                           CASE WHEN TypePar IN (N'دريافت چك', N'پرداخت چك') THEN ISNULL(Datevosol, '0000/00/00') ELSE DateC END as TransactionDate, 
                           TypePar as TransactionType, ISNULL(Bed, 0) as Debit, ISNULL(Bes, 0) as Credit,
                           LTRIM(RTRIM(ISNULL(Comment,''))) + '  ' + LTRIM(RTRIM(ISNULL(TypeBank,''))) + ' ' + LTRIM(RTRIM(ISNULL(NameBank,''))) as Description,
                           NamePerson as PersonName
                    FROM ParDar 
                    WHERE [auto] >= @MinId AND [auto] <= @MaxId AND HesabNo IN @HesabNos
                ";
                var violationsLegacy = await legacyConnection.QueryAsync<BankStatementItemDto>(legacyDetailedQuery, new { MinId = minId, MaxId = maxId, HesabNos = validLegacyLinkedIds });
                
                // LegacyPardarId comes from the [auto] alias. Each kept row gets a "Legacy_" Uid
                // matching its light item, a trimmed description and person name, and its
                // reconciled flag.
                foreach (var drillTx in violationsLegacy.Where(x => validLegacyIds.Contains(x.LegacyPardarId!.Value)))
                {
                    drillTx.Uid = $"Legacy_{drillTx.LegacyPardarId}";
                    drillTx.Description = drillTx.Description.Trim();
                    drillTx.PersonName = drillTx.PersonName?.Trim().ToPersianString() ?? "";
                    drillTx.IsReconciled = validLegacyParDarIds.Contains(drillTx.LegacyPardarId!.Value);
                    detailedLegacyMap[drillTx.LegacyPardarId!.Value] = drillTx;
                }
            }

            var detailedLocalMap = new Dictionary<int, BankStatementItemDto>();
            if (localIds.Any())
            {
                // Uses the same range-plus-set filtering as the legacy path. The Includes load the
                // related people and entities used to pick a person name.
                int minId = localIds.Min();
                int maxId = localIds.Max();
                var validLocalIds = new HashSet<int>(localIds);

                var localTxs = await _dbContext.FinancialTransactions
                    .Include(t => t.Person)
                    .Include(t => t.ShipperSource)
                    .Include(t => t.SalesInvoice).ThenInclude(si => si!.Customer).ThenInclude(c => c!.Person)
                    .Include(t => t.CargoManifest).ThenInclude(cm => cm!.Driver).ThenInclude(d => d!.Person)
                    .Include(t => t.FreightPaymentRequest).ThenInclude(f => f!.Driver).ThenInclude(d => d!.Person)
                    .Where(t => t.Id >= minId && t.Id <= maxId && validLocalIds.Contains(t.Id))
                    .ToListAsync(ct);

                // Supplies the fixed titles used as person names for transfers, worker, discount,
                // unloading, driver and cash-sales entries.
                var legacyCodes = new LegacySystemCodesDto();

                foreach (var localTx in localTxs)
                {
                    // Debit and credit are recomputed the same way as in the light pass.
                    // isOutgoing is true whenever the source account is selected, including when
                    // both accounts are.
                    decimal inDebit = 0, inCredit = 0;
                    bool isOutgoing = false;
                    if (localTx.Direction == TransactionDirection.InternalTransfer)
                    {
                        if (localTx.SystemBankAccountId is not null && accountIds.Contains(localTx.SystemBankAccountId.Value))
                        {
                            inDebit = localTx.Amount;
                            isOutgoing = true;
                        }
                        if (localTx.DestinationBankAccountId is not null && accountIds.Contains(localTx.DestinationBankAccountId.Value))
                        {
                            inCredit = localTx.Amount;
                        }
                    }
                    else
                    {
                        if (localTx.Direction == TransactionDirection.Receipt)
                            inCredit = localTx.Amount;
                        if (localTx.Direction == TransactionDirection.Payment)
                            inDebit = localTx.Amount;
                    }

                    var dateObj = (localTx.Method == PaymentMethod.Cheque) && localTx.SettlementDate != null 
                        ? localTx.SettlementDate.Value 
                        : localTx.TransactionDate;
                    var pDate = dateObj.ToPersianDateString("/");

                    // A default type title from the payment method. The branches below can
                    // override it.
                    string methodTitle = localTx.Method switch
                    {
                        PaymentMethod.Cash => "نقد",
                        PaymentMethod.Transfer => "حواله",
                        PaymentMethod.Pos => "کارتخوان",
                        PaymentMethod.Cheque => "چک",
                        PaymentMethod.EndorsedCheque => "خرج چک",
                        _ => "متفرقه"
                    };

                    string personTitle = "نامشخص";
                    string desc = localTx.Description?.Trim() ?? "";

                    // Branch order sets precedence: internal transfer first, then exact
                    // TrackingCode matches, then prefixes, then the general fallback; the first
                    // match wins. Example: "Manifest_DriverPay_Transfer" with no
                    // SystemBankAccountId names the transaction's person, the manifest driver or
                    // the temporary driver instead of the driver account title.
                    if (localTx.Direction == TransactionDirection.InternalTransfer)
                    {
                        personTitle = legacyCodes.TransferPerson.Title;
                        methodTitle = isOutgoing ? "برداشت انتقال حساب ها" : "پرداخت انتقال حساب ها";
                        desc = string.IsNullOrWhiteSpace(desc) ? "انتقال داخلی" : desc;
                    }
                    else if (localTx.TrackingCode == "Invoice_Worker_Acct")
                    {
                        personTitle = legacyCodes.WorkerAccount.Title;
                        methodTitle = "دريافت نقد";
                    }
                    else if (localTx.TrackingCode == "Invoice_Discount_Cust")
                    {
                        personTitle = legacyCodes.DiscountAccount.Title;
                        methodTitle = "متفرقه";
                    }
                    else if (localTx.TrackingCode == "Manifest_LaborRec")
                    {
                        personTitle = legacyCodes.WorkerAccount.Title;
                    }
                    else if (localTx.TrackingCode == "Manifest_UnloadRec")
                    {
                        personTitle = legacyCodes.UnloadingAccount.Title;
                    }
                    else if ((localTx.TrackingCode != null && (localTx.TrackingCode.StartsWith("Manifest_DriverPay") || localTx.TrackingCode.StartsWith("Manifest_LaborPay") || localTx.TrackingCode.StartsWith("Manifest_UnloadPay") || localTx.TrackingCode.StartsWith("Manifest_TipPay_"))))
                    {
                        if (localTx.TrackingCode == "Manifest_DriverPay_Transfer" && localTx.SystemBankAccountId is null)
                        {
                            var driverName = localTx.CargoManifest?.Driver?.Person?.FullName;
                            personTitle = !string.IsNullOrWhiteSpace(localTx.Person?.FullName)
                                ? localTx.Person.FullName
                                : !string.IsNullOrWhiteSpace(driverName)
                                    ? driverName!
                                    : !string.IsNullOrWhiteSpace(localTx.CargoManifest?.TemporaryDriverName)
                                        ? localTx.CargoManifest.TemporaryDriverName!
                                        : "نامشخص";
                        }
                        else
                        {
                            personTitle = legacyCodes.DriverAccount.Title;
                        }
                    }
                    else if (localTx.TrackingCode != null && localTx.TrackingCode.StartsWith("Manifest_TipRec_"))
                    {
                        var shipperTitle = localTx.ShipperSource?.Title;
                        personTitle = !string.IsNullOrWhiteSpace(localTx.Person?.FullName) ? localTx.Person.FullName : (!string.IsNullOrWhiteSpace(shipperTitle) ? shipperTitle : "نامشخص");
                    }
                    else
                    {
                        var personName = localTx.Person?.FullName;
                        var shipperTitle = localTx.ShipperSource?.Title;
                        var custName = localTx.SalesInvoice?.Customer?.Person?.FullName;
                        var driverManifestName = localTx.CargoManifest?.Driver?.Person?.FullName;
                        var freightRequestDriverName = localTx.FreightPaymentRequest?.Driver?.Person?.FullName;

                        // Precedence is cheque issuer, person, shipper, invoice customer, then the
                        // cash-sales title when an invoice id exists without a customer name.
                        // After that come manifest driver, temporary driver name, freight request
                        // driver, and the default.
                        personTitle = !string.IsNullOrWhiteSpace(localTx.ChequeIssuerName)
                            ? localTx.ChequeIssuerName!
                            : !string.IsNullOrWhiteSpace(personName)
                                ? personName!
                                : !string.IsNullOrWhiteSpace(shipperTitle)
                                    ? shipperTitle!
                                    : !string.IsNullOrWhiteSpace(custName)
                                        ? custName!
                                        : localTx.SalesInvoiceId is not null
                                            ? legacyCodes.CashSales.Title
                                            : !string.IsNullOrWhiteSpace(driverManifestName)
                                                ? driverManifestName!
                                                : !string.IsNullOrWhiteSpace(localTx.CargoManifest?.TemporaryDriverName)
                                                    ? localTx.CargoManifest.TemporaryDriverName!
                                                    : !string.IsNullOrWhiteSpace(freightRequestDriverName)
                                                        ? freightRequestDriverName!
                                                        : "نامشخص";

                        // A description is generated only when none exists, from the first of
                        // invoice, manifest or freight request present, with hyphens removed from
                        // its code.
                        if (localTx.SalesInvoice is not null && string.IsNullOrWhiteSpace(desc))
                        {
                            desc = "فاکتور " + localTx.SalesInvoice.InvoiceCode.Replace("-", "");
                            if (!string.IsNullOrWhiteSpace(localTx.SalesInvoice.TemporaryCustomerName))
                                desc += $" ({localTx.SalesInvoice.TemporaryCustomerName})";
                        }
                        else if (localTx.CargoManifest is not null && string.IsNullOrWhiteSpace(desc))
                        {
                            desc = "پذیرش بار " + localTx.CargoManifest.ManifestCode.Replace("-", "");
                        }
                        else if (localTx.FreightPaymentRequest is not null && string.IsNullOrWhiteSpace(desc))
                        {
                            desc = "کرایه باربری " + localTx.FreightPaymentRequest.DocumentCode.Replace("-", "");
                        }
                    }

                    if (localTx.Method == PaymentMethod.Cheque || localTx.Method == PaymentMethod.EndorsedCheque)
                    {
                        // Trimming applies to the appended fragment only, so nothing is added when
                        // both bank and branch names are empty. The whole description is trimmed
                        // when the row is built.
                        desc += $" {localTx.ChequeBankName} {localTx.ChequeBranchName}".Trim();
                    }
                    else if (localTx.Method == PaymentMethod.Pos || localTx.Method == PaymentMethod.Transfer)
                    {
                        // The tracking code is shown only for POS and transfer, and only when it
                        // is not an internal "Manifest_" or "Invoice_" code.
                        if (!string.IsNullOrWhiteSpace(localTx.TrackingCode) && !localTx.TrackingCode.StartsWith("Manifest_") && !localTx.TrackingCode.StartsWith("Invoice_"))
                            desc += $" (کد رهگیری: {localTx.TrackingCode})".Trim();
                    }

                    // Every local detail row is flagged IsUnsyncedLocal. Its Uid matches the light
                    // item's "Local_" Uid.
                    detailedLocalMap[localTx.Id] = new BankStatementItemDto
                    {
                        Uid = "Local_" + localTx.Id,
                        LocalTransactionId = localTx.Id,
                        CreatedAt = localTx.CreatedAt.ToString("O"),
                        TransactionDate = pDate,
                        TransactionType = methodTitle,
                        Debit = inDebit,
                        Credit = inCredit,
                        Description = desc.Trim(),
                        PersonName = personTitle.ToPersianString(),
                        IsUnsyncedLocal = true,
                        IsReconciled = validLocalReconciledIds.Contains(localTx.Id)
                    };
                }
            }

            // Populate sub-transactions in order of LightItems, mapping each source type correctly
            foreach (var lt in targetGroup.LightItems.Cast<LightTrx>())
            {
                // The original legacy date is rebuilt from the Uid: "AggPos_14020510" gives
                // "14020510", which becomes "1402/0510" and then "1402/05/10". The row's
                // TransactionDate still shows the following day.
                if (lt.IsAggregatedPos)
                {
                    var displayDateStr = lt.Uid.Split('_')[1].Insert(4, "/").Insert(7, "/");
                    targetGroup!.SubTransactions.Add(new BankStatementItemDto
                    {
                        Uid = lt.Uid,
                        CreatedAt = lt.CreatedAt.ToString("O"),
                        TransactionDate = lt.TransactionDate,
                        TransactionType = "تسویه شاپرک",
                        Debit = lt.Debit,
                        Credit = lt.Credit,
                        Description = $"تجمیع واریزی کارتخوان‌های مورخ {displayDateStr}",
                        PersonName = "بانک",
                        IsReconciled = lt.IsReconciled
                    });
                }
                else if (lt.IsLegacy && detailedLegacyMap.TryGetValue(lt.Id, out var detailedTx))
                {
                    // A legacy light item whose detail row was not returned by the query is left
                    // out of SubTransactions.
                    targetGroup!.SubTransactions.Add(detailedTx);
                }
                else if (!lt.IsLegacy && detailedLocalMap.TryGetValue(lt.Id, out var localTxDto))
                {
                    targetGroup!.SubTransactions.Add(localTxDto);
                }
            }

            // Sort sub-transactions chronologically within group
            targetGroup.SubTransactions = targetGroup.SubTransactions
                .OrderBy(x => x.TransactionDate)
                .ThenBy(x => x.CreatedAt)
                .ThenBy(x => x.LegacyPardarId ?? x.LocalTransactionId)
                .ToList();

            // Calculate running balance for sub-transactions within the target group
            var stageStartBalance = groups.IndexOf(targetGroup) > 0 ? groups[groups.IndexOf(targetGroup) - 1].Balance : previousBalance;
            // The running balance starts from the previous group's closing balance, or the opening
            // balance for the first group. Example: a start of 1,000 and rows with credit 200 then
            // debit 50 give 1,200 and then 1,150.
            var runningBalance = stageStartBalance;
            foreach (var sub in targetGroup.SubTransactions)
            {
                runningBalance += sub.Credit;
                runningBalance -= sub.Debit;
                sub.Balance = runningBalance;
            }
        }

        // FinalBalance is the opening balance plus all credits minus all debits over the listed
        // items. TotalDebit and TotalCredit cover only the listed items, not the opening balance.
        return new BankStatementReportDto
        {
            PreviousBalance = previousBalance,
            Groups = groups,
            TotalDebit = totalDebit,
            TotalCredit = totalCredit,
            FinalBalance = currentBalance
        };
    }
}
