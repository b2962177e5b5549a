/*
 * Drives legacy-data sync through the registered report handlers, either for all of them or for a
 * single record. The full run calls every handler in Priority order against one legacy connection,
 * logs each outcome and ends with a sync-finished notification. The single run picks the handler
 * by entity type. When that handler reports data, it creates a snapshot message through the
 * message command service and returns it in a SyncResult so it can be pushed.
 */
using Microsoft.Extensions.Logging;
using Quanobex.Chat.Application.DTOs;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Interfaces;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Chat.Infrastructure.Services;

/// <summary>
/// Outcome of one record's sync: SignalRData is the snapshot message to push to the record's chat.
/// </summary>
public class SyncResult
{
    public bool Success { get; set; }
    /// <summary>
    /// True only when a snapshot was created, so callers that check it can push SignalRData without
    /// a null check.
    /// </summary>
    public bool SendSignalR { get; set; }
    public object? SignalRData { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Runs the registered report sync handlers against the latest legacy database. No handler is a
/// valid state.
/// </summary>
public class MasterSyncService(
    IEnumerable<IReportSyncHandler> handlers,
    ILegacyConnectionFactory legacyConnectionFactory,
    IMessageCommandService messageCommand,
    IChatNotificationService notifications,
    ILogger<MasterSyncService> logger)
{
    public async Task RunAllSyncsAsync(bool onlyEdited)
    {
        // Handlers run by ascending Priority; the list is materialized so its count is known and
        // it is enumerated only once.
        var ordered = handlers.OrderBy(h => h.Priority).ToList();
        if (ordered.Count == 0)
        {
            logger.LogInformation("[Chat Sync] No report sync handler is registered; nothing to sync.");
        }
        else
        {
            // The outer catch only sees failures outside the per-handler try, chiefly getting the
            // connection; in that case no handler ran, so every handler name is logged.
            try
            {
                var legacyConnString = legacyConnectionFactory.GetLatestDatabaseConnection();
                foreach (var handler in ordered)
                {
                    try
                    {
                        // The full run passes no entity id, and the options dictionary holds only
                        // the OnlyEdited flag.
                        await handler.SyncAsync(legacyConnString, null, new Dictionary<string, object> { ["OnlyEdited"] = onlyEdited });
                        logger.LogInformation("[Chat Sync] Report {ReportName} synced.", handler.ReportName);
                    }
                    catch (Exception ex)
                    {
                        // A failing handler is logged and the loop moves on to the next one.
                        logger.LogError(ex, "[Chat Sync] Report {ReportName} failed.", handler.ReportName);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[Chat Sync] Could not reach the legacy database for {ReportNames}.", string.Join(", ", ordered.Select(h => h.ReportName)));
            }
        }
        // Reached on every path, including when no handlers are registered and when the connection
        // fails, so listeners always learn that the run ended.
        await notifications.SyncFinishedAsync("All", string.Empty);
    }

    public async Task<SyncResult> RunSingleSyncAsync(string entityType, string legacyId, string entityId)
    {
        // The handler whose ReportName equals the entity type is used; if several match, the first
        // one enumerated wins.
        var handler = handlers.FirstOrDefault(h => h.ReportName == entityType);
        if (handler == null)
            return new SyncResult { Success = false, ErrorMessage = $"برای «{entityType}» سرویس همگام‌سازی ثبت نشده است." };

        try
        {
            var legacyConnString = legacyConnectionFactory.GetLatestDatabaseConnection();
            var hadData = await handler.SyncAsync(legacyConnString, entityId, new Dictionary<string, object> { ["LegacyId"] = legacyId });
            // When the handler reports no data, the sync counts as successful but nothing is
            // pushed.
            if (!hadData) return new SyncResult { Success = true };

            // TryCreateSnapshotAsync also stores the snapshot as a message in the record's context
            // chat, opening that chat if needed. It returns null when no generator matches or the
            // generator yields nothing.
            var snapshot = await messageCommand.TryCreateSnapshotAsync(new EntityContextDto { EntityType = entityType, EntityId = entityId });
            return new SyncResult { Success = true, SendSignalR = snapshot != null, SignalRData = snapshot };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[Chat Sync] Sync of {EntityType}:{LegacyId} failed.", entityType, legacyId);
            // Exceptions become a failed result carrying the exception message instead of being
            // rethrown.
            return new SyncResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
