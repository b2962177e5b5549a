using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;

namespace Quanobex.Shared.Application.Services;

/// <summary>
/// فاکتوری برای ساخت و کش کردن رشته اتصال پویای دیتابیس سیستم لگسی
/// بر اساس الگوی Meydan_{تاریخ مالی}
/// </summary>
public class LegacyConnectionFactory : ILegacyConnectionFactory
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<LegacyConnectionFactory> _logger;
    
    // کش استاتیک برای جلوگیری از سربار اجرای مداوم کوئری در هر بار تزریق سرویس (Singleton Service)
    private static string? _cachedConnectionString = null;
    private static readonly object _lock = new();

    public LegacyConnectionFactory(
        IConfiguration configuration,
        ILogger<LegacyConnectionFactory> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// دریافت رشته اتصال پایه بدون فیلد دیتابیس از فایل appsettings
    /// </summary>
    public string GetBaseConnection()
    {
        // Expected to point at the server without a database name; a database name is appended
        // later.
        var baseConn = _configuration.GetConnectionString("LegacyServerRoot");
        if (string.IsNullOrWhiteSpace(baseConn))
        {
            _logger.LogCritical("متغیر اتصال 'LegacyServerRoot' در فایل appsettings یافت نشد.");
            // Empty or whitespace-only values are rejected the same way as a missing entry.
            throw new ArgumentNullException("LegacyServerRoot connection string is missing in appsettings.");
        }
        return baseConn!;
    }

    /// <summary>
    /// کشف خودکار و هوشمند آخرین دیتابیس Meydan_X و ساخت رشته اتصال کامل
    /// </summary>
    public string GetLatestDatabaseConnection()
    {
        // Fast path without taking the lock once a connection string has been cached.
        if (_cachedConnectionString != null)
        {
            return _cachedConnectionString;
        }

        // Double-checked lock: a second caller waiting here sees the value the first one cached
        // and skips the server query.
        lock (_lock)
        {
            // Re-checked inside the lock because another thread may have filled the cache while
            // this one waited.
            if (_cachedConnectionString != null)
            {
                return _cachedConnectionString;
            }

            // A failure leaves the cache null, so the next call retries discovery instead of
            // keeping a broken value.
            try
            {
                _logger.LogInformation("شروع کشف نام آخرین دیتابیس سال مالی (Meydan_X) در سرور لگسی...");

                var baseConnectionString = GetBaseConnection();

                // اجرای کوئری سمت سرور برای پیدا کردن دیتابیس با بزرگترین شماره سال مالی
                string dynamicDbName = DiscoverLatestDatabaseName(baseConnectionString);

                // الحاق و تولید رشته اتصال نهایی با دیتابیس پویای پیدا شده
                _cachedConnectionString = baseConnectionString.EndsWith(";")
                    ? $"{baseConnectionString}Database={dynamicDbName};"
                    : $"{baseConnectionString};Database={dynamicDbName};";

                _logger.LogInformation("کانکشن استرینگ لگسی با موفقیت تولید و کَش شد. دیتابیس فعال: {DatabaseName}", dynamicDbName);

                return _cachedConnectionString;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطای بحرانی در کشف دیتابیس سرور لگسی.");
                // Rethrown so callers see the original failure; nothing is cached on this path.
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the Meydan_ database whose suffix is the largest integer, e.g. Meydan_1402 wins over
    /// Meydan_1399 and Meydan_98.
    /// </summary>
    private string DiscoverLatestDatabaseName(string baseConnectionString)
    {
        var databaseNames = new List<string>();

        // استفاده از master برای پایداری کوئری کشف پایگاه داده لگسی
        var builder = new SqlConnectionStringBuilder(baseConnectionString)
        {
            InitialCatalog = "master" 
        };

        // Connects to master so the query does not depend on which databases exist on the server.
        using (var conn = new SqlConnection(builder.ConnectionString))
        {
            try
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // In LIKE the underscore is a single-character wildcard, so names such as
                    // MeydanX1 also match; the integer parse below drops them.
                    cmd.CommandText = "SELECT name FROM sys.databases WHERE name LIKE 'Meydan_%'";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            databaseNames.Add(reader.GetString(0));
                        }
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                _logger.LogError(sqlEx, "خطا در اجرای کوئری روی دیتابیس master برای جستجوی نام دیتابیس‌های لگسی.");
                // Only SqlException is wrapped; other exceptions pass through unchanged.
                throw new Exception("عدم امکان ارتباط با سرور دیتابیس قدیمی.", sqlEx);
            }
        }

        if (!databaseNames.Any())
        {
            _logger.LogWarning("هیچ دیتابیسی با پیشوند 'Meydan_' در سرور لگسی یافت نشد.");
            throw new Exception("هیچ دیتابیسی با پیشوند 'Meydan_' در سرور لگسی یافت نشد.");
        }

        // استخراج شماره انتهایی نام هر دیتابیس و انتخاب آنی که بیشترین عدد را دارد
        var latestDb = databaseNames
            .Select(name =>
            {
                // Names like Meydan_1402_old or Meydan_test fail to parse and are dropped; the
                // suffix is compared as a number, not as text.
                bool isNumber = int.TryParse(name.Replace("Meydan_", ""), out int num);
                return new { Name = name, Suffix = num, IsNumber = isNumber };
            })
            .Where(x => x.IsNumber)
            .OrderByDescending(x => x.Suffix)
            .FirstOrDefault();

        // Reached when databases were found but none has a purely numeric suffix.
        if (latestDb == null)
        {
            _logger.LogWarning("دیتابیس معتبری با الگوی نام‌گذاری صحیح 'Meydan_Number' پیدا نشد.");
            throw new Exception("دیتابیس معتبری با الگوی 'Meydan_Number' پیدا نشد.");
        }

        _logger.LogInformation("آخرین دیتابیس پیدا شده: {DbName} (شماره سال مالی: {Suffix})", latestDb.Name, latestDb.Suffix);

        return latestDb.Name;
    }
}
