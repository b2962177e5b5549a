/*
 * Copies the cheque rows of the legacy ParDar table into FinancialTransactions, inserting new rows
 * and updating existing ones. It reads the legacy rows with Dapper and loads lookup maps from the
 * new database. It also loads per-day code counters, then maps each row to a direction, method,
 * amount and cheque status. A first save writes the inserts and updates. A second pass over the
 * reloaded rows links each spent cheque to the cheque it came from. Any exception is logged and
 * not rethrown, so callers see the method complete normally either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Domain;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    /// <summary>
    /// Reads every matching legacy row on each run. Rows already present are keyed by
    /// LegacyPardarId, so running it again updates those rows and does not add duplicates.
    /// </summary>
    public async Task SyncPaymentsAndReceiptsAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("شروع همگام\u200Cسازی جامع تمامی چک\u200Cها از سیستم لگسی...");
        
        try
        {
            // Opens a fresh connection to whichever legacy database the factory returns. The using
            // declaration disposes it when the try block ends.
            var connString = _legacySqlFactory.GetLatestDatabaseConnection();
            using var connection = new SqlConnection(connString);
            await connection.OpenAsync(ct);

            // 1. واکشی تمامی چک\u200Cهای تنظیم شده در لگسی (دریافت و پرداخت و خرج)
            string sql = @"
                SELECT [Auto] as Id, [NoPerson], [NamePerson], [Datec], [Bed], [Bes], 
                       [CheckNo], [TypeBank], [NameBank], [Datecheck], [CDate], [Pass], [TypePar], [KhCh], [HesabNo], [DateVosol], [Comment]
                FROM [ParDar]
                WHERE [TypePar] IN (N'دريافت چك', N'دریافت چک', N'پرداخت چك', N'پرداخت چک', N'خرج چك', N'خرج چک')";

            // Materialized with ToList so the rows can be counted and iterated twice, once in the
            // main loop and once in the linking pass.
            var legacyCheques = (await connection.QueryAsync<LegacySyncChequeDto>(sql)).ToList();

            _logger.LogInformation("تعداد {Count} چک در دسترس در دیتابیس لگسی یافت شد.", legacyCheques.Count);

            // No legacy rows means no saves and no final summary log.
            if (!legacyCheques.Any()) return;

            // 2. بارگذاری نگاشت\u200Cهای مورد نیاز (افراد، طرف\u200Cحساب\u200Cها، و حساب\u200Cهای بانکی)
            var persons = await _dbContext.Persons.AsNoTracking().Select(p => new { p.LegacyId, p.Id }).ToListAsync(ct);
            // Duplicate LegacyIds are collapsed by keeping the first Id from the query result, so
            // the map never throws on repeated keys.
            var personMap = persons.GroupBy(p => p.LegacyId).ToDictionary(g => g.Key, g => g.First().Id);

            var shipperSources = await _dbContext.ShipperSources.AsNoTracking().Where(s => s.LegacyPersonId != null).Select(s => new { LegacyPersonId = s.LegacyPersonId!.Value, s.Id }).ToListAsync(ct);
            var shipperMap = shipperSources.GroupBy(s => s.LegacyPersonId).ToDictionary(g => g.Key, g => g.First().Id);

            var bankAccounts = await _dbContext.SystemBankAccounts.AsNoTracking().Where(b => b.LegacyId != null).Select(b => new { LegacyId = b.LegacyId!.Value, b.Id }).ToListAsync(ct);
            var bankAccountMap = bankAccounts.GroupBy(b => b.LegacyId).ToDictionary(g => g.Key, g => g.First().Id);

            // 3. بارگذاری تراکنش\u200Cهای مالی موجود در مرجع جدید
            var existingTransactionsList = await _dbContext.FinancialTransactions
                .IgnoreQueryFilters()
                .Where(t => t.LegacyPardarId != null && (t.Method == PaymentMethod.Cheque || t.Method == PaymentMethod.EndorsedCheque))
                .ToListAsync(ct);
            // Soft-deleted rows are included because of IgnoreQueryFilters, so a legacy row whose
            // match was deleted is revived rather than inserted again.
            var existingMap = existingTransactionsList.GroupBy(t => t.LegacyPardarId!.Value).ToDictionary(g => g.Key, g => g.First());

            // Zero-pad width for the serial part of new document codes, with 2 as the default. For
            // example, serial 7 becomes "07".
            int codeDigits = await _settingService.GetValueAsync<int>("Finance.CodeDigits", 2, ct);

            // بارگذاری کش بازه\u200Cهای شماره\u200Cگذاری روزانه موجود بر اساس تاریخ
            var trxDates = legacyCheques.Select(c => c.CDate ?? TrueAppTime.TehranTime).Select(d => d.Date).Distinct().ToList();
            // Maps each calendar day to the highest serial already used on that day. It is seeded
            // here and incremented as new codes are issued.
            var dailyMaxCodesCache = new Dictionary<DateTime, int>();

            foreach (var d in trxDates)
            {
                // Seeds the cache using only the length-4 prefix for each day.
                string prefix = d.GetDailyCodeSearchPrefix(4);
                var codesSample = await _dbContext.FinancialTransactions
                    .IgnoreQueryFilters()
                    .Where(x => x.DocumentCode.StartsWith(prefix))
                    .Select(x => x.DocumentCode).ToListAsync(ct);
                
                // Takes the characters after the prefix of each matching code as the day's serial, so
                // every code with this prefix must end in digits after it or int.Parse throws and the
                // whole sync stops in the catch below. No match gives 0, and numbering starts at
                // 1.
                int maxForDay = codesSample.Any() ? codesSample.Max(c => int.Parse(c.Substring(prefix.Length))) : 0;
                dailyMaxCodesCache[d] = maxForDay;
            }

            // Deleted or missing settings leave the DTO empty, and the cash-account id then falls
            // back to 5.
            var systemCodesJson = await _dbContext.AppSettings
                .Where(x => x.Key == "Legacy.SystemCodes")
                .Select(x => x.Value)
                .FirstOrDefaultAsync(ct);

            var systemCodesDto = string.IsNullOrWhiteSpace(systemCodesJson)
                ? new Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto()
                : System.Text.Json.JsonSerializer.Deserialize<Quanobex.Trading.Application.DTOs.Settings.LegacySystemCodesDto>(systemCodesJson);

            int defaultCashAccount = systemCodesDto?.CashAccount?.Id ?? 5;

            int addedCount = 0;
            int updatedCount = 0;
            var newEntities = new List<FinancialTransaction>();

            foreach (var dto in legacyCheques)
            {
                int sysLegacyPardarId = dto.Id;
                // A legacy person number may map to a Person, a ShipperSource, both, or neither.
                // Unmatched ids become null.
                int? personId = personMap.ContainsKey(dto.NoPerson) ? (int?)personMap[dto.NoPerson] : null;
                int? shipperSourceId = shipperMap.ContainsKey(dto.NoPerson) ? (int?)shipperMap[dto.NoPerson] : null;

                string issuerName = dto.NamePerson?.Trim() ?? "نامشخص";
                string bankName = dto.TypeBank?.Trim() ?? "";
                string branchName = dto.NameBank?.Trim() ?? "";
                string chequeNo = dto.CheckNo?.Trim() ?? "";

                // Rows without CDate get the current Tehran time as their transaction date,
                // matching the day list built for the code cache.
                var chequeDate = dto.CDate ?? TrueAppTime.TehranTime;
                DateTime? dueDate = null;
                if (!string.IsNullOrWhiteSpace(dto.Datecheck))
                    dueDate = dto.Datecheck.ParseToDateTime();

                DateTime? settleDate = null;
                // "0000/00/00" is treated like an empty value, so it yields no settlement date.
                if (!string.IsNullOrWhiteSpace(dto.DateVosol) && dto.DateVosol != "0000/00/00")
                    settleDate = dto.DateVosol.ParseToDateTime();

                // تعیین نوع چک (دریافت یا پرداخت یا خرج)
                bool isPayment = dto.TypePar != null && (dto.TypePar.Contains("پرداخت") || dto.TypePar.Contains("خرج"));
                // Any TypePar containing the payment or spend word counts as a payment, and
                // everything else counts as a receipt.
                var direction = isPayment ? TransactionDirection.Payment : TransactionDirection.Receipt;

                // Payments take their amount from Bed and receipts from Bes.
                decimal chequeAmount = isPayment ? dto.Bed : dto.Bes;
                var method = dto.TypePar != null && dto.TypePar.Contains("خرج") 
                    ? PaymentMethod.EndorsedCheque 
                    : PaymentMethod.Cheque;

                // A legacy amount of exactly 1 turns the row into a zero-amount Transfer. Such
                // rows are then absent from the Cheque and EndorsedCheque query on later runs, so
                // each run inserts them again.
                if (chequeAmount == 1 || chequeAmount == 1.00m)
                {
                    method = PaymentMethod.Transfer;
                    chequeAmount = 0;
                }

                // اختصاص وضعیت چک بر اساس داده\u200Cهای لگسی
                var chequeStatus = ChequeStatus.Registered;
                // The first matching branch wins. For example, Pass null, method Cheque, KhCh 0
                // and HesabNo equal to the default cash account all fall through, leaving the
                // status Registered.
                if (dto.Pass != null && (dto.Pass.Contains("پاس") || dto.Pass.Trim() == "شده"))
                {
                    chequeStatus = ChequeStatus.Passed;
                }
                else if (dto.Pass != null && dto.Pass.Contains("برگشت"))
                {
                    chequeStatus = ChequeStatus.Bounced;
                }
                else if (dto.Pass != null && dto.Pass.Contains("عودت"))
                {
                    chequeStatus = ChequeStatus.Returned;
                }
                else if (method == PaymentMethod.EndorsedCheque)
                {
                    chequeStatus = ChequeStatus.Passed;
                }
                else if (dto.KhCh > 0 && direction == TransactionDirection.Receipt)
                {
                    chequeStatus = ChequeStatus.Endorsed;
                }
                else if (dto.HesabNo != defaultCashAccount)
                {
                    chequeStatus = ChequeStatus.InProgress;
                }

                // حفظ وضعیت عودت ثبت\u200Cشده در صورتی که لگسی وضعیت دیگری اعلام نکرده باشد
                if (existingMap.TryGetValue(sysLegacyPardarId, out var inUse))
                {
                    // A Returned status already stored survives only when the legacy data gives no
                    // status beyond Registered.
                    if (inUse.ChequeStatus == ChequeStatus.Returned && chequeStatus == ChequeStatus.Registered)
                    {
                        chequeStatus = ChequeStatus.Returned;
                    }
                }

                int? systemBankAccountId = null;
                // A bank account is linked only for a positive HesabNo other than the cash
                // account, and only when it is found in bankAccountMap.
                if (dto.HesabNo > 0 && dto.HesabNo != defaultCashAccount)
                {
                    if (bankAccountMap.TryGetValue(dto.HesabNo, out int activeBARId))
                    {
                        systemBankAccountId = activeBARId;
                    }
                }

                if (existingMap.TryGetValue(sysLegacyPardarId, out var existing))
                {
                    // Reviving a deleted row counts as an update even if the field comparison
                    // below then skips it. The cleared flag is still saved by the tracked entity.
                    if (existing.IsDeleted) { existing.IsDeleted = false; updatedCount++; }

                    // Bank and branch names, person links, method, direction and description are
                    // not compared. A change to only those fields therefore leaves the row
                    // untouched.
                    if (existing.Amount == chequeAmount && existing.ChequeNumber == chequeNo &&
                        existing.ChequeDueDate == dueDate && existing.ChequeStatus == chequeStatus && 
                        existing.ChequeIssuerName == issuerName && existing.SettlementDate == settleDate &&
                        existing.SystemBankAccountId == systemBankAccountId)
                    {
                        continue;
                    }

                    existing.Amount = chequeAmount;
                    existing.ChequeNumber = chequeNo;
                    existing.ChequeBankName = bankName;
                    existing.ChequeBranchName = branchName;
                    existing.ChequeDueDate = dueDate;
                    existing.SettlementDate = settleDate;
                    existing.SystemBankAccountId = systemBankAccountId;
                    existing.ChequeIssuerName = issuerName;
                    existing.PersonId = personId;
                    existing.ShipperSourceId = shipperSourceId;
                    existing.ChequeStatus = chequeStatus;
                    updatedCount++;
                }
                else
                {
                    // Receipts build their code prefix with length 4 and payments with length 5.
                    // Both share one counter per day in dailyMaxCodesCache.
                    var targetDate = chequeDate.Date;
                    int codeLen = direction == TransactionDirection.Receipt 
                        ? 4 
                        : 5;
                        
                    string prefixStr = targetDate.GetDailyCodeSearchPrefix(codeLen);
                    
                    // Days not seen while seeding the cache start at 0, so their first serial is
                    // 1.
                    if (!dailyMaxCodesCache.ContainsKey(targetDate))
                        dailyMaxCodesCache[targetDate] = 0;
                        
                    // Pre-increment stores the new maximum in the cache before use. If a day's max
                    // was 3, this row gets 4 and the next row on that day gets 5.
                    int secSerial = ++dailyMaxCodesCache[targetDate];
                    string newCode = prefixStr + secSerial.ToString($"D{codeDigits}");

                    // The new row is stamped as already synced to legacy, with CreatedAt set to
                    // the cheque date.
                    var newTrx = new FinancialTransaction
                    {
                        LocationId = 1,
                        DocumentCode = newCode,
                        Direction = direction,
                        Method = method,
                        Amount = chequeAmount,
                        PersonId = personId,
                        ShipperSourceId = shipperSourceId,
                        SystemBankAccountId = systemBankAccountId,
                        Status = PaymentStatus.Success,
                        TransactionDate = chequeDate,
                        CreatedAt = chequeDate,
                        Description = string.IsNullOrWhiteSpace(dto.Comment) ? "انتقال اتوماتیک چک از سیستم قدیم" : dto.Comment.Trim(),
                        ChequeNumber = chequeNo,
                        ChequeBankName = bankName,
                        ChequeBranchName = branchName,
                        ChequeDueDate = dueDate,
                        SettlementDate = settleDate,
                        ChequeIssuerName = issuerName,
                        ChequeStatus = chequeStatus,
                        LegacyPardarId = sysLegacyPardarId,
                        IsSyncedToLegacy = true,
                        SyncedAt = TrueAppTime.TehranTime
                    };

                    // The row is tracked for the single save below and kept in newEntities so its
                    // database Id can be read afterwards.
                    _dbContext.FinancialTransactions.Add(newTrx);
                    newEntities.Add(newTrx);
                    addedCount++;
                }
            }

            // One save covers all inserts and all changes to tracked existing rows.
            await _dbContext.SaveChangesAsync(ct);

            if (newEntities.Any())
            {
                foreach (var trx in newEntities)
                {
                    // Writes CreatedAt straight to the table after the save, one statement per new
                    // row, using the Id the save assigned. It sets CreatedAt to the row's
                    // TransactionDate.
                    await _dbContext.Database.ExecuteSqlRawAsync(
                        "UPDATE [Trading].[FinancialTransactions] SET [CreatedAt] = {0} WHERE [Id] = {1}",
                        trx.TransactionDate, trx.Id);
                }
            }

            // ۴. بروزرسانی پیوندهای مستقیم تراکنش\u200Cها (SourceTransactionId)
            var expenseTrx = await _dbContext.FinancialTransactions
                .IgnoreQueryFilters()
                .Where(t => t.LegacyPardarId != null && (t.Method == PaymentMethod.Cheque || t.Method == PaymentMethod.EndorsedCheque))
                .ToListAsync(ct);

            // KhCh holds the legacy Auto id of the cheque that this row spends.
            var legacyExpensesList = legacyCheques.Where(c => c.KhCh > 0).ToList();
            int linkedCount = 0;

            foreach (var orig in legacyExpensesList)
            {
                // Both ends are found by linear search over expenseTrx, so every legacy row is
                // compared against every loaded transaction.
                var expenseTrxDb = expenseTrx.FirstOrDefault(t => t.LegacyPardarId == orig.Id);
                var sourceTrxDb = expenseTrx.FirstOrDefault(t => t.LegacyPardarId == orig.KhCh);

                if (expenseTrxDb != null && sourceTrxDb != null)
                {
                    // linkedCount counts changed fields, not linked pairs. One pair can add up to
                    // 4.
                    if (expenseTrxDb.SourceTransactionId != sourceTrxDb.Id)
                    {
                        expenseTrxDb.SourceTransactionId = sourceTrxDb.Id;
                        linkedCount++;
                    }

                    if (expenseTrxDb.ChequeIssuerName != sourceTrxDb.ChequeIssuerName)
                    {
                        expenseTrxDb.ChequeIssuerName = sourceTrxDb.ChequeIssuerName;
                        linkedCount++;
                    }

                    // A linked pair always ends up with the source Endorsed and the spending row
                    // Passed, overriding the statuses chosen in the main loop.
                    if (sourceTrxDb.ChequeStatus != ChequeStatus.Endorsed)
                    {
                        sourceTrxDb.ChequeStatus = ChequeStatus.Endorsed;
                        linkedCount++;
                    }

                    if (expenseTrxDb.ChequeStatus != ChequeStatus.Passed)
                    {
                        expenseTrxDb.ChequeStatus = ChequeStatus.Passed;
                        linkedCount++;
                    }
                }
            }

            // Skips the second save when no link field changed.
            if (linkedCount > 0)
            {
                await _dbContext.SaveChangesAsync(ct);
            }

            _logger.LogInformation("همگام\u200Cسازی چک\u200Cها پایان یافت. جدید: {Added}, بروزشده: {Updated}, متصل شده به عنوان خرج چک: {Mapped}", addedCount, updatedCount, linkedCount);
        }
        catch (Exception ex)
        {
            // Both failures before the first save and failures after it end here. A failure
            // between the two saves leaves the first save's changes in place.
            _logger.LogError(ex, "خطا در همگام\u200Cسازی چک\u200Cهای در دسترس.");
        }
    }
}
