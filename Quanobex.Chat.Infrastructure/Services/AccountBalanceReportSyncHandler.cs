/*
 * Syncs account-balance report rows from the legacy database. It first settles which person to
 * read, then runs one grouped SQL query. It updates or adds local rows keyed by LegacyId and saves
 * once. It returns whether the query found any person.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Core.Constants;
using Quanobex.Chat.Core.Entities;
using Quanobex.Chat.Core.Interfaces;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Shared.Kernel.Extensions;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// Reads each legacy person's balance (the Person row, its opening balance and the sums of its
/// ParDar rows) into the report's rows: one person when a legacy id or a row id is given, all
/// otherwise. Monde is Bes minus Bed.
/// </summary>
public class AccountBalanceReportSyncHandler(ChatDbContext db, ILogger<AccountBalanceReportSyncHandler> logger) : IReportSyncHandler
{
    public string ReportName => ChatEntityTypes.AccountBalanceReport;
    public int Priority => 1;

    public async Task<bool> SyncAsync(string legacyConnString, string? entityId = null, Dictionary<string, object>? extraParams = null)
    {
        // A "LegacyId" extra parameter wins when its text parses as an int, e.g. "1203" gives
        // 1203; a missing or non-numeric value leaves null.
        int? noPerson = int.TryParse(extraParams?.GetValueOrDefault("LegacyId")?.ToString(), out var legacyId) ? legacyId : null;
        // Otherwise a row id is mapped to its LegacyId; an id naming no row yields 0 from
        // FirstOrDefaultAsync, not null, so only person 0 is then queried.
        if (noPerson == null && entityId != null)
            noPerson = await db.AccountBalanceReportRows.Where(r => r.Id.ToString() == entityId).Select(r => r.LegacyId).FirstOrDefaultAsync();

        using var connection = new SqlConnection(legacyConnString);
        await connection.OpenAsync();
        // Opening balances are added to the summed ParDar rows; a person with no ParDar row gets
        // sums of 0 and an empty LastTransactionDate. Example: FirstCostBes 100, Bes sum 50,
        // FirstCostBed 30, Bed sum 70 give Bes 150, Bed 100, Monde 50.
        var balances = (await connection.LoggedQueryAsync<AccountBalanceReportDto>(logger, @"
            SELECT p.[NoPerson], p.[NameFamily], p.[MoFo], p.[Fax], p.[Etebar],
                   ISNULL(p.[FirstCostBed], 0) + SUM(ISNULL(d.[Bed], 0)) AS Bed,
                   ISNULL(p.[FirstCostBes], 0) + SUM(ISNULL(d.[Bes], 0)) AS Bes,
                   ISNULL(p.[FirstCostBes], 0) + SUM(ISNULL(d.[Bes], 0)) - ISNULL(p.[FirstCostBed], 0) - SUM(ISNULL(d.[Bed], 0)) AS Monde,
                   ISNULL(MAX(d.[Datec]), '') AS LastTransactionDate
            FROM [Person] p
            LEFT JOIN [ParDar] d ON d.[NoPerson] = p.[NoPerson]
            WHERE @NoPerson IS NULL OR p.[NoPerson] = @NoPerson
            GROUP BY p.[NoPerson], p.[NameFamily], p.[MoFo], p.[Fax], p.[Etebar], p.[FirstCostBed], p.[FirstCostBes]",
            new { NoPerson = noPerson })).ToList();

        // Loads local rows of the same scope by LegacyId; ToDictionaryAsync throws if two rows
        // share one LegacyId.
        var rows = await db.AccountBalanceReportRows
            .Where(r => noPerson == null || r.LegacyId == noPerson)
            .ToDictionaryAsync(r => r.LegacyId);
        // Rows whose person the query does not return stay as they are.
        foreach (var balance in balances)
        {
            if (!rows.TryGetValue(balance.NoPerson, out var row))
            {
                row = new AccountBalanceReportRow { LegacyId = balance.NoPerson };
                db.AccountBalanceReportRows.Add(row);
            }
            row.NameFamily = balance.NameFamily;
            row.MoFo = balance.MoFo;
            row.Fax = balance.Fax;
            row.Etebar = balance.Etebar;
            row.Bed = balance.Bed;
            row.Bes = balance.Bes;
            row.Monde = balance.Monde;
            row.LastTransactionDate = balance.LastTransactionDate;
        }
        await db.SaveChangesAsync();
        return balances.Count > 0;
    }
}
