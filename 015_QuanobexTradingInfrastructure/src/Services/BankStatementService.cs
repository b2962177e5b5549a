using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Exceptions;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.DTOs.Transactions;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class BankStatementService : IBankStatementService
{
    private readonly TradingDbContext _dbContext;
    private readonly ILegacyConnectionFactory _legacyFactory;
    private readonly ILogger<BankStatementService> _logger;

    public BankStatementService(
        TradingDbContext dbContext,
        ILegacyConnectionFactory legacyFactory,
        ILogger<BankStatementService> logger)
    {
        _dbContext = dbContext;
        _legacyFactory = legacyFactory;
        _logger = logger;
    }

    public record struct RawLightTrx
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string TransactionDate { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    public class LightTrx
    {
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsReconciled { get; set; }
        public bool IsAggregatedPos { get; set; }
        public string Uid { get; set; } = string.Empty;
        public string TransactionDate { get; set; } = string.Empty;
        public List<int> AggregatedIds { get; set; } = new List<int>();
    }

    // --- لیست کارتخوان‌ها (جدول کمکی بردار) ---
    public async Task<PagedResultDto<BankAccountBalanceDto>> GetBankBalancesAsync(SystemBankAccountFilterDto filter, CancellationToken ct = default)
    {
        // ۱. یافتن کارتخوان‌های سیستمی (مستقیماً از جدول کمکی بردار که این سیستم مدیریت می‌کند)
        var query = _dbContext.SystemBankAccounts
            .Where(b => !b.IsDeleted)
            .AsNoTracking();

        if (filter.BankId.HasValue)
        {
            var targetBankType = (IranianBank)filter.BankId.Value;
            query = query.Where(b => b.BankName == targetBankType);
        }

        int totalItems = await query.CountAsync(ct);
        // An empty result reports a page size of 0.
        if (totalItems == 0) return new PagedResultDto<BankAccountBalanceDto>([], 0, filter.PageNumber, 0);

        // دریافت صفحه فعلی کارتخوان‌ها
        var pagedBanks = await query
            .Skip((filter.PageNumber - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .ToListAsync(ct);

        // 🔌 اتصال و ارقام خام پردار: انتقال کل تراکنش‌های پردار به حافظه برای محاسبه تعادل LOB در C#
        await using var conn = _legacyFactory.CreateConnection();
        await conn.OpenAsync(ct);
        // This loads every legacy row for all accounts into memory. Only the rows for this page's
        // LobCodes are summed below.
        var pardarTransactions = (await conn.QueryAsync<(int MasterId, int LobCode, decimal Debit, decimal Credit)>(
            "SELECT MasterId, LobCode, ISNULL(Debit, 0) as Debit, ISNULL(Credit, 0) as Credit FROM dbo.vBnkData WHERE MasterId IS NOT NULL")).ToList();

        // ۲. محاسبه تعادل به صورت یکجا فقط برای کارتخوان‌های صفحه جاری
        var pagedLegacyIds = pagedBanks.Where(b => b.LegacyId.HasValue).Select(b => b.LegacyId!.Value).ToList();
        // Balance means credit minus debit for each LobCode.
        var pardarBalancesMap = pardarTransactions
            .Where(t => pagedLegacyIds.Contains(t.LobCode))
            .GroupBy(t => t.LobCode)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.Credit - t.Debit));

        // Cheques count only when they have a status that is not Returned, Cancelled or
        // LocalReturn. All other methods always count.
        var dapperLocalBalances = await _dbContext.FinancialTransactions
            .Where(t => t.SystemBankAccountId != null && pagedBanks.Select(b => b.Id).Contains(t.SystemBankAccountId!.Value) && !t.IsDeleted &&  t.ShowInBankStatement &&
                    (t.Method != PaymentMethod.Cheque || (t.Method == PaymentMethod.Cheque && t.ChequeStatus != null && t.ChequeStatus != ChequeStatus.Returned &&
                   t.ChequeStatus != ChequeStatus.Cancelled && t.ChequeStatus != ChequeStatus.LocalReturn)))
            .GroupBy(t => t.SystemBankAccountId!.Value)
            .Select(g => new
            {
                AccountId = g.Key,
                Net = g.Sum(t => t.Direction == TransactionDirection.Incoming ? t.Amount : -t.Amount)
            })
            .ToListAsync(ct);

        var localMap = dapperLocalBalances.ToDictionary(x => x.AccountId, x => x.Net);

        var items = pagedBanks.Select(b =>
        {
            // Accounts with no legacy link or no legacy rows count as 0 on that side.
            decimal pBal = b.LegacyId != null && pardarBalancesMap.TryGetValue(b.LegacyId.Value, out var pb) ? pb : 0;
            decimal lBal = localMap.TryGetValue(b.Id, out var lb) ? lb : 0;
            var openingBalance = Convert.ToDecimal(b.OpeningBalance);
            // The LegacyId is followed by "00", so 7 gives "700". A null LegacyId gives "00".
            var lobCharacter = b.LegacyId + "00";

            return new BankAccountBalanceDto
            {
                Id = b.Id,
                LegacyId = b.LegacyId,
                BankName = b.BankName?.ToString() ?? "نامشخص",
                AccountNumber = b.AccountNumber ?? "---",
                ShebaNumber = b.ShebaNumber ?? "---",
                Balance = pBal + lBal + openingBalance,
                LocalBalance = lBal,
                BalanceAtReconciliation = 0,
                IsReconciled = false,
                LOBCharacter = lobCharacter,
                OpeningBalance = openingBalance
            };
        }).ToList();

        return new PagedResultDto<BankAccountBalanceDto>(items, totalItems, filter.PageNumber, filter.PageSize);
    }

    // --- گزارش اصلی ---
    public async Task<BankStatementReportDto> GetStatementAsync(BankStatementFilterDto filter, CancellationToken ct = default)
    {
        _logger.LogInformation("شروع واکشی گزارش بانکی برای حسابِ سیستمی با ID: {BankId}", filter.BankId);

        //  نگاشت ID کارتخوان از داشبورد به ردیف مستقیم جدول کمکی بردار
        var account = await _dbContext.SystemBankAccounts.AsNoTracking().FirstOrDefaultAsync(b => b.Id == filter.BankId && !b.IsDeleted, ct)
            ?? throw new NotFoundException($"حساب بانکی با شناسه {filter.BankId} یافت نشد.");

        if (account.LegacyId == null)
        {
            throw new ConflictException("شفافیت مالی", "این حساب بانکی هیچ ارتباطی با هسته مالی پردار ندارد (فاقد کد ستون).");
        }

        int lobLegacyId = account.LegacyId.Value;
        _logger.LogInformation("شماره کد ستون (LOB Code) کیفپولِ انتخاب‌شده در پردار: {LobId}", lobLegacyId);

        // واکشی داده‌ها
        var pardarTask = GetPardarRawDataAsync(lobLegacyId, filter.StartDate, filter.EndDate, ct);
        var localTask = GetLocalDataAsync(filter.BankId, filter.StartDate, filter.EndDate, ct);

        // The legacy and local loads run at the same time. The legacy load uses its own
        // connection.
        await Task.WhenAll(pardarTask, localTask);

        var pardarRows = await pardarTask;
        var localTransactions = await localTask;

        // The opening balance is the credit minus debit of legacy rows with Id 2 or 3000, plus the
        // account's own opening balance. For example, credit 500 and debit 100 with an opening
        // balance of 1000 give 1400. These rows still stay in the statement list.
        decimal openingBalance = pardarRows
            .Where(r => r.Id == 2 || r.Id == 3000)
            .Sum(r => r.Credit - r.Debit) + Convert.ToDecimal(account.OpeningBalance);

        // ادغام در فرمت استاندارد داخلی
        var localList = localTransactions
            .Where(t => !t.IsLegacy)
            .Select(t => new LightTrx
            {
                Uid = t.Uid,
                Id = t.Id,
                IsLegacy = false,
                CreatedAt = t.CreatedAt,
                TransactionDate = t.TransactionDate,
                Debit = t.Debit,
                Credit = t.Credit, IsAggregatedPos = t.IsAggregatedPos
            });

        // استفاده از میدل‌ویر تجمیع پوز کارتخوان‌های پردار
        var filteredPardar = GroupPosRows(pardarRows);

        // Placeholder rows with Id -1 are dropped after grouping, so they never reach the pages.
        var pardarList = filteredPardar
             .Where(t => t.Id != -1)
             .Select(t => new LightTrx
             {
                 Id = t.Id,
                 Uid = $"L-{t.Id}",
                 IsLegacy = true,
                 CreatedAt = t.CreatedAt,
                 TransactionDate = t.TransactionDate,
                 Debit = t.Debit,
                 Credit = t.Credit,
                 IsReconciled = t.IsReconciled,
                 IsAggregatedPos = t.IsAggregatedPos,
                 AggregatedIds = t.AggregatedIds
             });

        // Rows are sorted by TransactionDate as strings, then by CreatedAt, then by Id. Legacy
        // rows hold the LobCode there and local rows hold their Persian date, so the two kinds
        // sort by these strings against each other.
        var allTransactions = pardarList.Concat(localList)
            .OrderBy(x => x.TransactionDate)
            .ThenBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .ToList();

        // Pages hold 15 rows each. A run of locked legacy rows can push a page past 15, because a
        // page is only closed at the start or end of a lock group, never in the middle of one.
        const int ChunkSize = 15; var allChunks = new List<List<LightTrx>>();

        // Legacy rows that are reconciled or aggregated POS become lock groups keyed by
        // TransactionDate. Every legacy row carries its LobCode string as TransactionDate, and the
        // query filters on a single LobCode, so all of them fall into one group. Ids in each group
        // are sorted ascending.
        var lockedPardarGroups = allTransactions
            .Where(x => x.IsLegacy && (x.IsReconciled || x.IsAggregatedPos))
            .GroupBy(x => x.TransactionDate)
            .Select(g => g.Select(x => x.Id).OrderBy(id => id).ToList())
            .Where(g => g.Count > 0)
            .ToList();

        // An id is placed in only the first lock that claims it. Later groups drop it, and a group
        // left empty is not kept.
        var handledIds = new HashSet<int>();
        var locks = new List<List<int>>();

        foreach (var group in lockedPardarGroups)
        {
            var newLock = new List<int>();
            foreach (var id in group)
            {
                if (handledIds.Add(id))
                    newLock.Add(id);
            }
            if (newLock.Count > 0)
                locks.Add(newLock);
        }

        var currentChunk = new List<LightTrx>();
        int rowCounter = 0;
        int index = 0;
        bool isFirstChunk = true;

        while (index < allTransactions.Count)
        {
            var tx = allTransactions[index];

            // This is a linear search over all locks for every row. Local rows never join a lock,
            // even when their Id matches a legacy id.
            var lockGroup = locks.FirstOrDefault(l => l.Contains(tx.Id) && tx.IsLegacy);
            if (lockGroup != null)
            {
                // The start and end of a group are its smallest and largest ids, not the first and
                // last rows met in date order.
                bool isStart = lockGroup.First() == tx.Id;
                bool isEnd = lockGroup.Last() == tx.Id;

                // A new page is opened before a lock group only when its start row arrives and the
                // current page already has 15 or more rows.
                if (isStart && rowCounter >= ChunkSize && currentChunk.Count > 0)
                {
                    allChunks.Add(currentChunk);
                    currentChunk = new List<LightTrx>();
                    rowCounter = 0;
                    isFirstChunk = false;
                }

                currentChunk.Add(tx);
                rowCounter++;
                index++;

                if (isEnd)
                {
                    // At the end of a group, the page is closed only if it has reached 15 rows.
                    // Otherwise the following rows keep filling the same page.
                    if (rowCounter >= ChunkSize)
                    {
                        int addedInSplit = 0;
                        int extraRows = 0;
                        // Any locked rows directly after the group are pulled onto this page
                        // before it closes. The first non-locked row stops this.
                        while (index < allTransactions.Count)
                        {
                            var nextTx = allTransactions[index];
                            bool nextIsLocked = locks.Any(l => l.Contains(nextTx.Id) && nextTx.IsLegacy);
                            if (!nextIsLocked) break;

                            currentChunk.Add(nextTx);
                            rowCounter++;
                            index++;
                            addedInSplit++;

                            // Only on the first page: once lockGroup.Count - 1 further locked rows
                            // are added, two more rows of any kind are appended. For example, with
                            // a group of 4 and 16 rows already on the page, 3 more locked rows and
                            // then 2 extra rows give a page of 21.
                            if (isFirstChunk && addedInSplit >= lockGroup.Count - 1)
                            {
                                extraRows = 2;
                                for (int k = 0; k < extraRows && index < allTransactions.Count; k++)
                                {
                                    currentChunk.Add(allTransactions[index]);
                                    rowCounter++;
                                    index++;
                                    addedInSplit++;
                                }
                                isFirstChunk = false;
                                break;
                            }
                        }

                        allChunks.Add(currentChunk);
                        currentChunk = new List<LightTrx>();
                        rowCounter = 0;
                    }
                }
                continue;
            }

            currentChunk.Add(tx);
            rowCounter++;
            index++;

            if (rowCounter >= ChunkSize)
            {
                allChunks.Add(currentChunk);
                currentChunk = new List<LightTrx>();
                rowCounter = 0;
            }
        }

        if (currentChunk.Count > 0) allChunks.Add(currentChunk);

        var groups = new List<BankStatementGroupDto>();
        decimal opLocal = openingBalance;

        for (int cIdx = 0; cIdx < allChunks.Count; cIdx++)
        {
            var chunk = allChunks[cIdx];
            // The references use an S- prefix for local rows and an L- prefix for legacy rows. The
            // group Uid joins the first and last row references.
            var openingRef = (chunk[0].IsLegacy != true) ? "S-" + chunk[0].Id : "L-" + chunk[0].Id;
            var closingRef = (chunk[chunk.Count - 1].IsLegacy != true) ? "S-" + chunk[chunk.Count - 1].Id : "L-" + chunk[chunk.Count - 1].Id;

            // Each page's closing balance becomes the next page's opening balance. The final value
            // is returned as the report Balance.
            decimal clLocal = opLocal + chunk.Sum(x => x.Credit - x.Debit);

            groups.Add(new BankStatementGroupDto
            {
                Uid = openingRef + "_" + closingRef,
                OpeningBalance = opLocal,
                OpeningBalanceUid = openingRef,
                ClosingBalance = clLocal,
                ClosingBalanceUid = closingRef,
                Items = chunk.Select(t => new BankStatementItemDto
                {
                    LocalTransactionId = t.IsLegacy ? null : t.Id,
                    LegacyPardarId = t.IsLegacy ? t.Id : null,
                    IsLegacy = t.IsLegacy,
                    IsReconciledFromExcel = t.IsLegacy && t.IsReconciled,
                    IsAggregatedPos = t.IsAggregatedPos,
                    AggregatedIds = t.AggregatedIds,
                    Uid = t.Uid,
                    TransactionDate = t.TransactionDate,
                    CreatedAt = t.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                }).ToList(),
                IsOpeningEditable = (cIdx > 0),
                IsClosingEditable = (cIdx < allChunks.Count - 1)
            });
            opLocal = clLocal;
        }

        if (groups.Count > 0)
        {
            var lastItemOfLastGroup = groups.Last().Items.Last();
            var systemLedgerRefUid = lastItemOfLastGroup.IsLegacy ? $"L-{lastItemOfLastGroup.LegacyPardarId}" : $"S-{lastItemOfLastGroup.LocalTransactionId}";
            groups.Last().ClosingBalanceUid = systemLedgerRefUid;
        }

        return new BankStatementReportDto
        {
            Balance = opLocal,
            Transactions = groups.SelectMany(g => g.Items).ToList(),
            ChunkedGroups = groups
        };
    }

    // --- قفل کردن و بازکردن تیک ---
    public async Task ToggleReconciliationAsync(ToggleReconciliationDto input, CancellationToken ct = default)
    {
        bool isLegacy = long.TryParse(input.TargetGroupUid, out long parsed) && parsed < 1000000;

        ReconciliationRecord? record = await _dbContext.ReconciliationRecords
            .Include(r => r.VerifiedAggregatedIds)
            .FirstOrDefaultAsync(r => r.TargetGroupUid == input.TargetGroupUid, ct);

        bool isActuallyReconciled = record != null && record.IsReconciled;
        _logger.LogInformation($"برای رکورد {input.TargetGroupUid} داریم {isActuallyReconciled} را رصد میکند");
        // Close on a group that is not reconciled reuses or creates the record. It then zeroes its
        // balances and clears its links before adding new ones from the CSV.
        if (input.Action == "Close" && !isActuallyReconciled)
        {
            if (record == null)
            {
                record = new ReconciliationRecord
                {
                    Uid = Guid.NewGuid().ToString().ToUpper(),
                    SystemBankAccountId = input.BankId,
                    StartRefUid = input.TargetGroupUid,
                    EndRefUid = input.TargetGroupUid,
                    StartDate = "1404/01/01",
                    EndDate = DateHelper.GetTodayPersianDate(),
                    BalanceAtReconciliation = 0,
                    VerifiedAggregatedIds = []
                };
                _dbContext.ReconciliationRecords.Add(record);
            }

            record.IsReconciled = true;
            record.StartBalance = 0;
            record.LockedBalance = 0;
            record.ClosingBalance = 0;
            record.VerifiedAggregatedIds = [];

            if (!string.IsNullOrWhiteSpace(input.AggregatedIds))
            {
                await ProcessAggregatedLocksInApiAsync(input.AggregatedIds, record);
            }
        }
        else
        {
            // Open on a group with no record does nothing and saves nothing.
            if (record == null) return;
            if (record.IsReconciled)
            {
                _logger.LogInformation($"برای رکورد {input.TargetGroupUid} را باز میکند*(در ریکورد ها)*{input.AggregatedIds}");
                record.IsReconciled = false;
                record.StartBalance = 0;
                record.LockedBalance = 0;
                record.ClosingBalance = 0;
                record.VerifiedAggregatedIds = [];

                if (!string.IsNullOrWhiteSpace(input.AggregatedIds))
                {
                    await ProcessAggregatedUnlocksInApiAsync(input.AggregatedIds, record);
                }
            }
            else
            {
                _logger.LogInformation($"برای رکورد {input.TargetGroupUid} را باز میکند*(داخل ردیف ها)*{input.AggregatedIds}");
                // The record exists but is not reconciled, so only the links for TargetId are
                // removed, across every record. The next call queues removal of the same links
                // again, excluding the parent record.
                _dbContext.ReconciliationItemLinks.RemoveRange(
                    _dbContext.ReconciliationItemLinks.Where(x => x.TransactionId == input.TargetId)
                );
                RemoveLocallyNestedReconciliationLinks(record.Id, input.TargetId);
            }
        }

        // All adds, changes and removals from the branches above are committed in this one save.
        await _dbContext.SaveChangesAsync(ct);
    }

    private void RemoveLocallyNestedReconciliationLinks(int parentRecordId, int transactionId)
    {
        var links = _dbContext.ReconciliationItemLinks
            .Where(l => l.TransactionId == transactionId && l.ReconciliationRecordId != parentRecordId)
            .ToList();

        if (links.Count == 0) return;

        _dbContext.ReconciliationItemLinks.RemoveRange(links);
    }

    // --- Dapper Queries ---
    private async Task<IEnumerable<RawLightTrx>> GetPardarRawDataAsync(int fundType, string? startDate, string? endDate, CancellationToken ct)
    {
        await using var connection = _legacyFactory.CreateConnection();
        await connection.OpenAsync(ct);

        // واکشی بسیار سبک دیتابیس قدیمی بردار (بدون جوین‌های سنگین و کافی بودن یک پرس‌وجو کلی و تکی)
        var rawData = (
            await connection.QueryAsync<(int MasterId, int LobCode, DateTime CreatedAt, decimal Debit, decimal Credit, string? DraftNo)>(
                    new CommandDefinition(
                        "SELECT MasterId, LobCode, CreatedAt, ISNULL(Debit, 0) as Debit, ISNULL(Credit, 0) as Credit, DraftNo FROM dbo.vBnkData WHERE MasterId IS NOT NULL AND LobCode = @FundType AND (MasterNo NOT LIKE '%SYS%' OR MasterCode IN (2, 3000) OR EXISTS (SELECT 1 FROM tblBnkBank WHERE LOB = LobCode))",
                        new
                        {
                            FundType = fundType
                        },
                        cancellationToken: ct))).ToList();

        // Only masters with a non-zero row created in the last 24 hours of local time have their
        // status checked. Older rows keep their amounts.
        var recentMasterIds = rawData
            .Where(r => (DateTime.Now - r.CreatedAt).TotalHours < 24 && (r.Debit > 0 || r.Credit > 0))
            .Select(r => r.MasterId)
            .Distinct()
            .ToList();

        Dictionary<int, (bool Completed, bool IsCancel)> statusMap = [];
        if (recentMasterIds.Count != 0)
        {
            var statuses = await connection.QueryAsync<(int CounterId, bool Completed, bool IsCancel)>(
                new CommandDefinition(
                    "SELECT CounterId, Completed, IsCancel FROM dbo.tblCustMaster WHERE CounterId IN @Ids",
                    new
                    {
                        Ids = recentMasterIds
                    },
                    cancellationToken: ct));

            statusMap = statuses.ToDictionary(s => s.CounterId, s => (s.Completed, s.IsCancel));
        }

        var rawPardarTransactions = rawData.Select(r =>
        {
            DateTime nativeOrFixedTime = r.CreatedAt;

            // MasterId -1 rows are emitted with zero amounts.
            if (r.MasterId == -1) return new RawLightTrx { Id = r.MasterId, CreatedAt = nativeOrFixedTime, TransactionDate = r.LobCode.ToString(), Debit = 0, Credit = 0 };

            // Recent masters that are incomplete or cancelled keep their row but with zero
            // amounts, so the row still shows without moving the balance.
            if (statusMap.TryGetValue(r.MasterId, out var stat) && (!stat.Completed || stat.IsCancel))
                return new RawLightTrx() { Id = r.MasterId, CreatedAt = nativeOrFixedTime, TransactionDate = r.LobCode.ToString(), Debit = 0, Credit = 0 };

            return new RawLightTrx()
            {
                Id = r.MasterId,
                CreatedAt = nativeOrFixedTime,
                TransactionDate = r.LobCode.ToString(),
                Debit = r.Debit,
                Credit = r.Credit
            };
        });
        return rawPardarTransactions;
    }

    private async Task<IEnumerable<LightTrx>> GetLocalDataAsync(int systemBankAccountId, string? startDate, string? endDate, CancellationToken ct)
    {
        // واکشی انبوه و یکجای تمام شناسه‌های ردیف‌های قفل‌شده کارتخوان پردار از بانک گروهی و ادغام پوز
        var lockedLegacyIds = await _dbContext.ReconciliationRecords
            .Where(r => r.IsReconciled && r.VerifiedAggregatedIds.Any(v => v.TransactionUid == null))
            .SelectMany(r => r.VerifiedAggregatedIds.Where(v => v.TransactionUid == null).Select(v => v.LegacyPardarId))
            .Where(id => id != null && id != -1)
            .Select(id => id!.Value)
            .Distinct()
            .ToListAsync(ct);

        var query = from t in _dbContext.FinancialTransactions

                    where t.ShowInBankStatement == true && !t.IsDeleted &&
                            (t.Method != PaymentMethod.Cheque || (t.Method == PaymentMethod.Cheque && t.ChequeStatus != null && t.ChequeStatus != ChequeStatus.Returned && 
                            t.ChequeStatus != ChequeStatus.Cancelled && t.ChequeStatus != ChequeStatus.LocalReturn)) && 
                            

                            (t.SystemBankAccountId == systemBankAccountId || t.DestinationBankAccountId == systemBankAccountId ||
                            (t.LegacyReceiveFundLOB != null && t.LegacyReceiveFundLOB == systemBankAccountId) ||
                            (t.LegacyPaymentFundLOB != null && t.LegacyPaymentFundLOB == systemBankAccountId) ||
                            (t.LegacyTransferFundLOB != null && t.LegacyTransferFundLOB == systemBankAccountId) ||
                            (t.ChequeFundLOB != null && t.ChequeFundLOB == systemBankAccountId) ||
                            (t.LegacyDestFundLOB != null && t.LegacyDestFundLOB == systemBankAccountId) ||
                            (t.LegacyPardarId != null && lockedLegacyIds.Contains(t.LegacyPardarId.Value))) // جذب اجباری ردیف در UI بدون شکستن فواصل زمانی

                    select new
                    {
                        PersianDate = t.PersianDate,
                        t.Uid,
                        t.CreatedAt,
                        t.Amount,
                        t.Direction,
                        t.LegacyPardarId,
                        t.SystemBankAccountId,
                        t.DestinationBankAccountId,
                        t.Method,
                        t.Id,
                        t.IsAggregatedPos,
                        t.ChequeStatus,
                        t.ShowInBankStatement
                    };

        var rows = await query.ToListAsync(ct);

        // Direction maps each amount to exactly one side. A direction that is neither Incoming nor
        // Outgoing yields zero on both sides.
        return rows.Select(t => new LightTrx
        {
            Id = t.Id,
            Uid = t.Uid,
            CreatedAt = t.CreatedAt,
            Debit = t.Direction == TransactionDirection.Outgoing ? t.Amount : 0,
            Credit = t.Direction == TransactionDirection.Incoming ? t.Amount : 0,
            IsLegacy = false,
            TransactionDate = t.PersianDate ?? "",
            IsAggregatedPos = t.IsAggregatedPos
        });
    }

    /// <summary>
    /// A parent is any legacy row whose non-zero debit or credit is a multiple of 10. Every other
    /// row, including zeroed cancelled ones, is a child candidate. Except compares whole record
    /// values.
    /// </summary>
    private List<LightTrx> GroupPosRows(IEnumerable<RawLightTrx> pardarRows)
    {
        var remainingParent = pardarRows.ToList();
        var mappedChildIds = new HashSet<int>();

        var parentRows = remainingParent
            .Where(r => (r.Debit > 0 && r.Debit % 10 == 0) || (r.Credit > 0 && r.Credit % 10 == 0))
            .ToList();

        var unDefindedParents = parentRows.ToList();

        var resultList = new List<LightTrx>();

        var childRows = pardarRows.Except(unDefindedParents).ToList();

        foreach (var p in parentRows)
        {
            // A child belongs to a parent when both fall in the same whole second. The OLE date,
            // which counts days, is multiplied by 86400 to get seconds. The same child can be
            // listed under more than one parent.
            var relatedChildren = childRows
                .Where(c => Math.Floor(c.CreatedAt.GetOADate() * 24 * 60 * 60) == Math.Floor(p.CreatedAt.GetOADate() * 24 * 60 * 60))
                .ToList();

            decimal totalChildrenAmount = relatedChildren.Sum(c => c.Debit + c.Credit);
            decimal parentTransactionAmount = p.Debit + p.Credit;

            // A group is formed when the child total is within 120 of the parent amount. For
            // example, a parent of 100000 with children of 49990 and 49950 totals 99940, a
            // difference of 60, so it is grouped.
            if (Math.Abs(totalChildrenAmount - parentTransactionAmount) <= 120)
            {
                mappedChildIds.UnionWith(relatedChildren.Select(c => c.Id));

                resultList.Add(new LightTrx
                {
                    Id = p.Id,
                    AggregatedIds = relatedChildren.Select(c => c.Id).ToList(),
                    CreatedAt = p.CreatedAt,
                    TransactionDate = p.TransactionDate,
                    Debit = p.Debit,
                    Credit = p.Credit,
                    IsLegacy = true,
                    IsAggregatedPos = true
                });
            }
            else
            {
                resultList.Add(new LightTrx
                {
                    Id = p.Id,
                    CreatedAt = p.CreatedAt,
                    TransactionDate = p.TransactionDate,
                    Debit = p.Debit,
                    Credit = p.Credit,
                    IsLegacy = true
                });
            }
        }

        // Children matched to no parent are kept as ordinary legacy rows.
        var orphanChildRows = childRows.Where(c => !mappedChildIds.Contains(c.Id)).ToList();

        foreach (var c in orphanChildRows)
        {
            resultList.Add(new LightTrx
            {
                Id = c.Id,
                CreatedAt = c.CreatedAt,
                TransactionDate = c.TransactionDate,
                Debit = c.Debit,
                Credit = c.Credit,
                IsLegacy = true
            });
        }

        // The descending order returned here is replaced by the sort in GetStatementAsync.
        return resultList.OrderByDescending(x => x.CreatedAt).ToList();
    }

    private async Task ProcessAggregatedLocksInApiAsync(string aggregatedIdsCsv, ReconciliationRecord record)
    {
        // A numeric StartRefUid under 1000000 is used as is. One starting with "L-999999" is
        // passed through TxIdHelper.Decode, and anything else is kept unchanged.
        string targetLegacyUid = (
                long.TryParse(record.StartRefUid, out long parsed) && parsed < 1000000 ? record.StartRefUid :
                !string.IsNullOrWhiteSpace(record.StartRefUid) && record.StartRefUid.StartsWith("L-999999") ? Quanobex.Trading.Application.Helpers.TxIdHelper.Decode(record.StartRefUid)
                : record.StartRefUid) ?? throw new InvalidOperationException("شناسه رکورد تطبیق نمی‌تواند خالی باشد.");

        List<string> idList = [.. aggregatedIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries)];
        if (idList.Count == 0)
            return;

        bool isPardarTarget = long.TryParse(targetLegacyUid, out _);

        if (isPardarTarget)
        {
            foreach (string idStr in idList)
            {
                if (int.TryParse(idStr, out int id))
                {
                    string localUid;
                    // Id 0 gets a synthetic uid made from the target uid. Other ids use their own
                    // text. Non-numeric entries are skipped.
                    if (id == 0)
                        localUid = targetLegacyUid + "-abdid-songin-aj-pos";
                    else
                        localUid = id.ToString();

                    bool alreadyExists = record.VerifiedAggregatedIds.Any(v => v.TransactionUid == localUid);
                    if (!alreadyExists)
                    {
                        record.VerifiedAggregatedIds.Add(new ReconciliationItemLink
                        {
                            ReconciliationRecordId = record.Id == 0 ? -1 : record.Id,
                            TransactionId = 0,
                            TransactionUid = localUid
                        });
                    }
                }
            }
        }
        else
        {
            // Ids that match no transaction Uid are still linked, with TransactionId 0 and the raw
            // text as the uid.
            var transactions = await _dbContext.Transactions
                .Where(t => idList.Contains(t.Uid))
                .ToListAsync();

            foreach (string uid in idList)
            {
                bool alreadyExists = record.VerifiedAggregatedIds.Any(v => v.TransactionUid == uid);
                if (!alreadyExists)
                {
                    var matchedTx = transactions.FirstOrDefault(t => t.Uid == uid);
                    record.VerifiedAggregatedIds.Add(new ReconciliationItemLink
                    {
                        ReconciliationRecordId = record.Id == 0 ? -1 : record.Id,
                        TransactionId = matchedTx?.Id ?? 0,
                        TransactionUid = matchedTx?.Uid ?? uid
                    });
                }
            }
        }
    }

    private async Task ProcessAggregatedUnlocksInApiAsync(string aggregatedIdsCsv, ReconciliationRecord record)
    {
        var idList = aggregatedIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (idList.Length == 0) return;

        // Child records are those whose start or end reference equals any of the given ids.
        var recordsToUnlock = await _dbContext.ReconciliationRecords
            .Where(r => idList.Contains(r.StartRefUid) || idList.Contains(r.EndRefUid))
            .Include(r => r.VerifiedAggregatedIds)
            .ToListAsync();

        if (recordsToUnlock.Count != 0)
        {
            foreach (var child in recordsToUnlock)
            {
                var transactionIdsInChildRange = new List<string>();
                bool isChildPardar = long.TryParse(child.StartRefUid, out long parsedChild) && parsedChild < 1000000;

                if (isChildPardar)
                {
                    string line = Quanobex.Trading.Application.Helpers.TxIdHelper.Decode(child.StartRefUid ?? "");
                    if (long.TryParse(line, out long startLong))
                    {
                        // Only the last four digits of the decoded value are kept. For example,
                        // 12345678 becomes "5678".
                        transactionIdsInChildRange.Add((startLong % 10000).ToString());
                    }
                }
                else
                {
                    if (child.StartRefUid != null) transactionIdsInChildRange.Add(child.StartRefUid);
                    if (child.EndRefUid != null) transactionIdsInChildRange.Add(child.EndRefUid);

                    // For 16-character uids, characters 8 to 15 are read as an integer range, and
                    // every number in it is added. For example, ...00000012 to ...00000015 adds
                    // 12, 13, 14 and 15.
                    if (child.StartRefUid!.Length == 16 && int.TryParse(child.StartRefUid[8..16], out int textId) &&
                        child.EndRefUid!.Length == 16 && int.TryParse(child.EndRefUid[8..16], out int endTextId))
                    {
                        for (int t = textId; t <= endTextId; t++)
                        {
                            transactionIdsInChildRange.Add(t.ToString());
                        }
                    }
                }

                // The verified uids are captured before the collection is cleared below.
                var verifiedIdsInThisChild = child.VerifiedAggregatedIds.Select(v => v.TransactionUid).ToList();

                if (verifiedIdsInThisChild.Count != 0)
                {
                    transactionIdsInChildRange.AddRange(verifiedIdsInThisChild!);
                }

                child.IsReconciled = false;
                child.StartBalance = 0;
                child.LockedBalance = 0;
                child.ClosingBalance = 0;
                child.VerifiedAggregatedIds = [];

                // بازکردن قفل ردیف‌های ثبت شده درون این بازه تجمیعی
                if (transactionIdsInChildRange.Count != 0)
                {
                    // The verified uids are concatenated a second time. The duplicates do not
                    // change the Contains match.
                    var childItems = transactionIdsInChildRange.Concat(verifiedIdsInThisChild!).ToList();
                    var links = await _dbContext.ReconciliationItemLinks
                        .Where(l => childItems.Contains(l.TransactionUid))
                        .ToListAsync();
                    if (links.Count != 0)
                        _dbContext.ReconciliationItemLinks.RemoveRange(links);
                }
            }
        }
    }
}
