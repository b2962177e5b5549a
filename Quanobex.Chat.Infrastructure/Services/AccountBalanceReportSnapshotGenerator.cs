/*
 * Builds a snapshot chat message for one account-balance report row. The stored row is found by
 * its id and serialized as an AccountBalanceReportDto into the Content of a Snapshot-type
 * ChatMessageDto.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Constants;
using Quanobex.Chat.Core.Enums;
using Quanobex.Chat.Infrastructure.Data;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// A report row's snapshot: its AccountBalanceReportDto as JSON. Null when the id names no row.
/// </summary>
public class AccountBalanceReportSnapshotGenerator(ChatDbContext db) : ISnapshotGenerator
{
    public string EntityType => ChatEntityTypes.AccountBalanceReport;

    public async Task<ChatMessageDto?> GenerateSnapshotAsync(string entityId)
    {
        // Compares Id.ToString() with the text, so "7" matches row 7 but "07" matches no row.
        var row = await db.AccountBalanceReportRows.FirstOrDefaultAsync(r => r.Id.ToString() == entityId);
        if (row == null) return null;

        // Only Type and Content are set; NoPerson in the JSON carries the row's LegacyId.
        return new ChatMessageDto
        {
            Type = ChatMessageType.Snapshot,
            Content = JsonSerializer.Serialize(new AccountBalanceReportDto
            {
                NoPerson = row.LegacyId,
                NameFamily = row.NameFamily,
                MoFo = row.MoFo,
                Fax = row.Fax,
                Etebar = row.Etebar,
                Bed = row.Bed,
                Bes = row.Bes,
                Monde = row.Monde,
                LastTransactionDate = row.LastTransactionDate
            })
        };
    }
}
