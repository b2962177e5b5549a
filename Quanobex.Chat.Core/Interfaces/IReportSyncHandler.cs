/*
 * Contract for named, prioritized report syncs. Each takes a legacy connection string plus an
 * optional entity id and optional parameters, and returns a success flag.
 */
namespace Quanobex.Chat.Core.Interfaces;

public interface IReportSyncHandler
{
    string ReportName { get; }
    int Priority { get; }
    Task<bool> SyncAsync(string legacyConnString, string? entityId = null, Dictionary<string, object>? extraParams = null);
}
