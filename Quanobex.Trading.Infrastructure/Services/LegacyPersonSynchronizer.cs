/*
 * Writes a person into the legacy SQL Server Person table and returns that person's legacy id. A
 * positive existing id updates the row and returns the same id. A null, zero or negative id
 * inserts a new row and returns the identity produced by that insert. Each call opens its own
 * connection from the factory's latest connection string. Any exception is logged and rethrown to
 * the caller.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Extensions;
using Quanobex.Shared.Kernel.Services;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Utils;

namespace Quanobex.Trading.Infrastructure.Services;

public class LegacyPersonSynchronizer : ILegacyPersonSynchronizer
{
    private readonly ILegacyConnectionFactory _legacyFactory;
    private readonly ILogger<LegacyPersonSynchronizer> _logger;

    public LegacyPersonSynchronizer(
        ILegacyConnectionFactory legacyFactory,
        ILogger<LegacyPersonSynchronizer> logger)
    {
        _legacyFactory = legacyFactory;
        _logger = logger;
    }

    public async Task<int> SyncPersonAsync(string fullName, string? mobile, string? mofo, int? legacyIdToUpdate = null, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("همگام‌سازی شخص (Person) در سیستم لگسی: نام {FullName}, شناسه قبلی {LegacyId}", fullName, legacyIdToUpdate);

        try
        {
            var dbConnection = _legacyFactory.GetLatestDatabaseConnection();
            // The using declaration disposes the connection when the method exits, including when
            // it throws.
            using var connection = new SqlConnection(dbConnection);
            await connection.OpenAsync(cancellationToken);

            // Truncate gets a limit of 50 for the name and 15 for mobile and MoFo. A blank or
            // whitespace mobile is sent as null instead of being truncated.
            var parameters = new
            {
                NameFamily = LegacyDataFormatter.Truncate(fullName, 50).ToLegacyString(),
                Mobile = string.IsNullOrWhiteSpace(mobile) ? null : LegacyDataFormatter.Truncate(mobile, 15).ToLegacyString(),
                MoFo = LegacyDataFormatter.Truncate(mofo, 15).ToLegacyString(),
                Now = TrueAppTime.TehranTime,
                LegacyId = legacyIdToUpdate
            };

            // اگر شخص قبلاً در لگسی وجود دارد، آن را بروزرسانی می‌کنیم
            if (legacyIdToUpdate.HasValue && legacyIdToUpdate.Value > 0)
            {
                // The update writes only NameFamily, Mobile and UDate; MoFo is in the parameters
                // but is not written on this path.
                string updateSql = @"UPDATE [Person] SET [NameFamily] = @NameFamily, [Mobile] = @Mobile, [UDate] = @Now WHERE [NoPerson] = @LegacyId";
                await connection.LoggedExecuteAsync(_logger, updateSql, parameters);

                _logger.LogInformation("بروزرسانی شخص با شناسه لگسی {LegacyId} موفقیت‌آمیز بود.", legacyIdToUpdate.Value);
                // The caller's id is returned as given, without reading back the row.
                return legacyIdToUpdate.Value;
            }
            else
            {
                // ثبت به عنوان شخص جدید در لگسی و دریافت ID تولید شده
                string insertSql = @"
                    INSERT INTO [Person] ([NameFamily], [Fax], [Mobile],[MoFo],[FirstCostBes],[FirstCostBed], [Etebar], [CDate], [CId],[UDate],[UId]) 
                    VALUES (@NameFamily, N'معمولي', @Mobile, @MoFo, 0.00, 0.00, 0.00, @Now, 1, @Now, 1);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);";

                // SCOPE_IDENTITY returns the identity from this INSERT in the same batch, and
                // casting it to INT lets it map to the int result.
                var newLegacyId = await connection.LoggedQuerySingleAsync<int>(_logger, insertSql, parameters);

                _logger.LogInformation("شخص جدید در دیتابیس لگسی ثبت شد. شناسه: {NewLegacyId}", newLegacyId);
                return newLegacyId;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در زمان همگام‌سازی شخص (Person) با سیستم لگسی.");
            // Using a bare throw rethrows the original exception with its stack trace after
            // logging it.
            throw;
        }
    }
}
