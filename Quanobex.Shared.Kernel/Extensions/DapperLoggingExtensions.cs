/*
 * Each public method wraps one Dapper call in a lambda and passes it to Run. Run logs the SQL and
 * parameters at Debug and runs the call. On failure it logs them again at Error and rethrows.
 * Results and exceptions reach the caller unchanged.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;

namespace Quanobex.Shared.Kernel.Extensions;

/// <summary>
/// Dapper calls that log the SQL before running it and log it again with the error when it fails.
/// </summary>
public static class DapperLoggingExtensions
{
    public static Task<int> LoggedExecuteAsync(this IDbConnection connection, ILogger logger, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null)
        => Run(logger, sql, param, () => connection.ExecuteAsync(sql, param, transaction, commandTimeout));

    /// <summary>
    /// Dapper's QuerySingleAsync throws when the query returns no row or more than one. Run logs
    /// that case as well before rethrowing.
    /// </summary>
    public static Task<T> LoggedQuerySingleAsync<T>(this IDbConnection connection, ILogger logger, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null)
        => Run(logger, sql, param, () => connection.QuerySingleAsync<T>(sql, param, transaction, commandTimeout));

    public static Task<T?> LoggedQueryFirstOrDefaultAsync<T>(this IDbConnection connection, ILogger logger, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null)
        => Run(logger, sql, param, () => connection.QueryFirstOrDefaultAsync<T>(sql, param, transaction, commandTimeout));

    public static Task<dynamic?> LoggedQueryFirstOrDefaultAsync(this IDbConnection connection, ILogger logger, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null)
        => Run(logger, sql, param, () => connection.QueryFirstOrDefaultAsync(sql, param, transaction, commandTimeout));

    public static Task<IEnumerable<T>> LoggedQueryAsync<T>(this IDbConnection connection, ILogger logger, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null)
        => Run(logger, sql, param, () => connection.QueryAsync<T>(sql, param, transaction, commandTimeout));

    public static Task<IEnumerable<dynamic>> LoggedQueryAsync(this IDbConnection connection, ILogger logger, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null)
        => Run(logger, sql, param, () => connection.QueryAsync(sql, param, transaction, commandTimeout));

    /// <summary>
    /// The query arrives as a lambda, not a task, so the Debug line is written before the command
    /// starts. A task passed in would already be running.
    /// </summary>
    private static async Task<T> Run<T>(ILogger logger, string sql, object? param, Func<Task<T>> query)
    {
        logger.LogDebug("SQL: {Sql} | Params: {@Params}", sql, param);
        try
        {
            // Awaiting inside the try lets asynchronous failures reach the catch. Returning the
            // task directly would skip the Error log.
            return await query();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SQL failed: {Sql} | Params: {@Params}", sql, param);
            // throw; keeps the original stack trace.
            throw;
        }
    }
}
