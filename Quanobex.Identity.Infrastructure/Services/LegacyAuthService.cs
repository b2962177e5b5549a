using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Quanobex.Identity.Application.Interfaces;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Identity.Infrastructure.Services;

/// <summary>
/// Checks a username and password against the users of the legacy accounting database (the latest
/// Meydan_N). Any failure to reach it throws Exception("LEGACY_DB_DOWN"), which AuthService handles.
/// </summary>
public class LegacyAuthService : ILegacyAuthService
{
    private readonly ILegacyConnectionFactory _connectionFactory;
    private readonly ILogger<LegacyAuthService> _logger;

    public LegacyAuthService(ILegacyConnectionFactory connectionFactory, ILogger<LegacyAuthService> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// On success the message is the user's display name in the legacy system.
    /// </summary>
    public async Task<(bool IsValid, string Message)> ValidateUserAsync(string username, string password)
    {
        SqlConnection connection;
        try
        {
            connection = new SqlConnection(_connectionFactory.GetLatestDatabaseConnection());
            await connection.OpenAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "اتصال به دیتابیس لگسی برای احراز هویت ممکن نشد.");
            throw new Exception("LEGACY_DB_DOWN", ex);
        }

        await using (connection)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT TOP 1 Name FROM [Users] WHERE UserName = @Username AND Password = @Password";
            command.Parameters.AddWithValue("@Username", username);
            command.Parameters.AddWithValue("@Password", password);

            var displayName = await command.ExecuteScalarAsync();
            if (displayName == null || displayName is DBNull)
            {
                return (false, "نام کاربری یا رمز عبور اشتباه است.");
            }

            return (true, displayName.ToString()!);
        }
    }
}
