/*
 * Copies settlement completion from the legacy observations table onto matching settlements in the
 * new model, marking each unsettled one as settled.
 */
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Kernel.Entities;
using Quanobex.Shared.Kernel.ValueObjects;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class TradingSyncService : ITradingSyncService
{
    private async Task SyncSettlementStatusFromLegacyAsync(CancellationToken ct)
    {
        // With no legacy connection, the sync silently does nothing.
        if (_legacyConnection == null) return;

        // Legacy'de isSettleDone=1 olan observation'ları bul
        var doneObsIds = await _legacyConnection.QueryAsync<long>(
            "SELECT id FROM trading_observations WHERE isSettleDone = 1",
            null, ct);

        // Each id triggers its own lookup; the numeric id is matched in string form, so legacy id
        // 42 finds ObservationId "42".
        foreach (var obsId in doneObsIds)
        {
            // Yeni modelde bu observation'ın settlement'ı var mı?
            var settlement = await _tradingDb.Settlements
                .FirstOrDefaultAsync(s => s.ObservationId == obsId.ToString(), ct);

            // Ids without a settlement are ignored, and settled rows are skipped so their existing
            // SettledAt is kept.
            if (settlement != null && !settlement.IsSettled)
            {
                settlement.IsSettled = true;
                settlement.SettledAt = DateTimeOffset.UtcNow;
                settlement.Status = TradingSettlementStatus.MahsupYapildi;
            }
        }
    }
}
