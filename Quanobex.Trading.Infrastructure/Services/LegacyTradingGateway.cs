/*
 * Runs a caller-supplied operation against the legacy SQL Server database and the local EF Core
 * context as one unit of work. Each call opens a new legacy connection and transaction and a local
 * EF transaction, then runs the action, saves EF changes, and commits the legacy side before the
 * local one. On any exception both transactions are rolled back. SQL errors are rethrown as a
 * plain Exception carrying the SQL message; all other exceptions are rethrown unchanged.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Infrastructure.Data;
using System.Data;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.DTOs.Settings;

namespace Quanobex.Trading.Infrastructure.Services;

public partial class LegacyTradingGateway : ILegacyTradingGateway
{
    /// <summary>
    /// Source of the legacy connection string, which is read on every call and not cached in a
    /// field.
    /// </summary>
    private readonly ILegacyConnectionFactory _connectionFactory;
    private readonly ILogger<LegacyTradingGateway> _logger;
    private readonly IGlobalSettingService _globalSettingService;
    private readonly ISettingService _settingService;
    /// <summary>
    /// Local EF context whose pending changes are saved inside the same unit of work as the legacy
    /// commands.
    /// </summary>
    private readonly TradingDbContext _dbContext;

    public LegacyTradingGateway(
        ILegacyConnectionFactory connectionFactory,
        ILogger<LegacyTradingGateway> logger,
        IGlobalSettingService globalSettingService,
        ISettingService settingService,
        TradingDbContext dbContext)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
        _globalSettingService = globalSettingService;
        _settingService = settingService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// The action gets the open connection and its transaction, and any command it runs must pass
    /// that transaction because SqlClient rejects commands without it. The entity name and id are
    /// used only in log messages.
    /// </summary>
    private async Task ExecuteInLegacyAsync(
            Func<SqlConnection, SqlTransaction, Task> action,
            string entityName,
            int entityId,
            CancellationToken ct)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        _logger.LogDebug("[LegacyGateway] شروع اتصال به دلفی برای [{EntityName} - ID: {EntityId}]", entityName, entityId);

        var connStr = _connectionFactory.GetLatestDatabaseConnection();
        using var connection = new SqlConnection(connStr);
        await connection.OpenAsync(ct);

        _logger.LogDebug("[LegacyGateway] اتصال به دلفی در {ElapsedMs}ms موفقیت‌آمیز بود. شروع تراکنش...", stopwatch.ElapsedMilliseconds);

        using var transaction = connection.BeginTransaction();

        // Both transactions are open before the action runs, so the action's legacy commands and
        // the later SaveChanges fall under them.
        using var localTx = await _dbContext.Database.BeginTransactionAsync(ct);

        try
        {
            await action(connection, transaction);

            _logger.LogDebug("[LegacyGateway] آماده‌سازی کوئری‌های دلفی پایان یافت. تلاش برای ذخیره وضعیت محلی در دات‌نت...");

            // Local changes are saved before either commit, so a local failure such as a
            // concurrency conflict still rolls back the legacy work.
            await _dbContext.SaveChangesAsync(ct);

            _logger.LogDebug("[LegacyGateway] دات‌نت با موفقیت ذخیره شد. در حال کامیت (Commit) تراکنش‌ها...");

            await transaction.CommitAsync(ct);
            await localTx.CommitAsync(ct);

            stopwatch.Stop();
            _logger.LogDebug("[LegacyGateway] تراکنش [{EntityName} - ID: {EntityId}] کاملاً موفق بود. کل زمان: {ElapsedMs}ms", entityName, entityId, stopwatch.ElapsedMilliseconds);
        }
        catch (SqlException sqlEx)
        {
            await transaction.RollbackAsync(ct);
            await localTx.RollbackAsync(ct);
            stopwatch.Stop();
            _logger.LogError(sqlEx, "[LegacyGateway] خطای SQL در حین عملیات [{EntityName} - ID: {EntityId}]. تراکنش در دلفی و دات‌نت Rollback شد. زمان: {ElapsedMs}ms. پیام: {Message}", entityName, entityId, stopwatch.ElapsedMilliseconds, sqlEx.Message);
            // Only the SQL message is carried into the new exception, with no inner exception; the
            // full SqlException is in the log entry above.
            throw new Exception($"خطا در ارتباط با دیتابیس قدیمی. تمام عملیات لغو شد. احتمالاً یک فرم باز در برنامه حسابداری مانع این کار است.\nجزئیات: {sqlEx.Message}");
        }

        catch (Exception ex)
        {
            await transaction.RollbackAsync(ct);
            await localTx.RollbackAsync(ct);
            stopwatch.Stop();
            _logger.LogWarning(ex, "[LegacyGateway] خطای نرم‌افزاری یا تداخل همزمانی در [{EntityName} - ID: {EntityId}]. تراکنش در دلفی و دات‌نت Rollback شد. زمان: {ElapsedMs}ms", entityName, entityId, stopwatch.ElapsedMilliseconds);
            // A bare throw keeps the original stack trace for callers.
            throw;
        }
    }
}
