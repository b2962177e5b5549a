/*
 * Marks or unmarks items as reconciled against a system bank account by adding or removing
 * SystemBankAccountReconciliation rows. A uid starting with "AggPos_" stands for every POS payment
 * on one day: legacy ids taken from non-deleted POS transactions are intersected with ParDar rows
 * of that date in the legacy SQL database, and each match is toggled. Any other uid names one
 * item, either a legacy ParDar id or a FinancialTransaction id. Each path ends with one
 * SaveChangesAsync, so all changes of a call are saved together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Quanobex.Trading.Application.DTOs.BankAccounts;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class BankStatementService : IBankStatementService
{
    public async Task ToggleReconciliationAsync(ToggleReconciliationDto input, CancellationToken ct)
    {
        if (input.Uid.StartsWith("AggPos_"))
        {
            // المنطق الخاص بـ POS
            var dateStr = input.Uid.Split('_')[1];
            // The segment after the first underscore must have at least eight characters, or
            // Substring throws; its first four, next two and next two characters are joined with
            // slashes to match the legacy Datec text.
            string dateC = $"{dateStr.Substring(0, 4)}/{dateStr.Substring(4, 2)}/{dateStr.Substring(6, 2)}";

            var posTransactions = await _dbContext.FinancialTransactions
                .Where(t => t.Method == PaymentMethod.Pos && !t.IsDeleted)
                .Select(t => new { t.LegacyPardarId, t.LegacyPardarId2 })
                .ToListAsync(ct);

            // Both legacy id columns feed one set, so an id found on either column counts,
            // duplicates collapse, and values of zero or below are skipped.
            var posLegacyIds = new HashSet<int>();
            foreach (var p in posTransactions)
            {
                if (p.LegacyPardarId > 0) posLegacyIds.Add((int)p.LegacyPardarId);
                if (p.LegacyPardarId2 > 0) posLegacyIds.Add((int)p.LegacyPardarId2);
            }

            var latestConnection = _legacyFactory.GetLatestDatabaseConnection();
            using var conn = new SqlConnection(latestConnection);

            // الخطوة 1: جلب كل ParDar التي تاريخها معين من نظام لجسر SQL
            var parDarIds = await conn.QueryAsync<int>("SELECT [auto] FROM ParDar WHERE Datec = @DateC", new { DateC = dateC });
            
            // الخطوة 2: فلترة النتائج للتأكد من أنها موجودة في قائمة المعاملات الموصولة
            var targetIdsToReconcile = parDarIds
            .Where(idFromApi => posLegacyIds.Contains(idFromApi))
            .ToList();


            if (input.IsReconciled)
            {
                // Each id is checked before adding, so marking an already reconciled id adds no
                // second row for the same account.
                foreach (var id in targetIdsToReconcile)
                {
                    var exists = await _dbContext.SystemBankAccountReconciliations
                        .FirstOrDefaultAsync(r => r.SystemBankAccountId == input.AccountId && r.LegacyPardarId == id, ct);

                    if (exists == null)
                    {
                        _dbContext.SystemBankAccountReconciliations.Add(new SystemBankAccountReconciliation
                        {
                            SystemBankAccountId = input.AccountId,
                            LegacyPardarId = id
                        });
                    }
                }
            }
            else
            {
                // Only rows with a legacy id on the filtered list are removed; rows tied to a
                // FinancialTransaction id are kept.
                var toRemove = await _dbContext.SystemBankAccountReconciliations
                    .Where(r => r.SystemBankAccountId == input.AccountId && r.LegacyPardarId != null && targetIdsToReconcile.Contains((int)r.LegacyPardarId))
                    .ToListAsync(ct);
                _dbContext.SystemBankAccountReconciliations.RemoveRange(toRemove);
            }

            await _dbContext.SaveChangesAsync(ct);
            return;
        }

        // المنطق العادي
        bool isLegacy = input.Uid.StartsWith("Legacy_");
        // A uid without an underscore or with a non-numeric second part throws here, and any
        // prefix other than "Legacy_" is treated as a FinancialTransaction id.
        int targetId = int.Parse(input.Uid.Split('_')[1]);

        var record = await _dbContext.SystemBankAccountReconciliations
            .FirstOrDefaultAsync(r => r.SystemBankAccountId == input.AccountId &&
                                     (isLegacy ? r.LegacyPardarId == targetId : r.FinancialTransactionId == targetId), ct);

        if (input.IsReconciled)
        {
            // An existing row is left as it is, so marking twice changes nothing.
            if (record == null)
            {
                var recordNew = new SystemBankAccountReconciliation
                {
                    SystemBankAccountId = input.AccountId,
                };

                if (isLegacy)
                    recordNew.LegacyPardarId = targetId;
                else
                    recordNew.FinancialTransactionId = targetId;


                _dbContext.SystemBankAccountReconciliations.Add(recordNew);
            }
        }
        else
        {
            // Unmarking with no existing row changes nothing, but the save below still runs.
            if (record != null)
                _dbContext.SystemBankAccountReconciliations.Remove(record);
        }

        await _dbContext.SaveChangesAsync(ct);
    }
}
