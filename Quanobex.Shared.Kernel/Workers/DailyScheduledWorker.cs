/*
 * Runs a subclass's job once a day at a time the subclass supplies, measured on TrueAppTime's
 * corrected Tehran clock. It also gives subclasses a helper that backs up a SQL Server database
 * and then maintains its indexes. ExecuteAsync loops until the host stops it: it asks for the
 * time, waits until then and calls DoWorkAsync. The backup helper skips when a recent backup
 * exists, writes a compressed .bak file, prunes old files and then rebuilds or reorganizes
 * fragmented indexes.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.SqlClient;
using System.IO;
using System;
using System.Linq;

namespace Quanobex.Shared.Kernel.Workers
{
    public abstract class DailyScheduledWorker : BackgroundService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Used only to open a scope for resolving IConfiguration inside the backup routine.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        protected DailyScheduledWorker(
            ILogger logger,
            IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Called again at the start of every cycle, so a changed schedule applies to the next run;
        /// the hour must be 0–23 and the minute 0–59, or building the run time throws.
        /// </summary>
        protected abstract Task<(int Hour, int Minute)> GetScheduleTimeAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Any exception it throws is logged by ExecuteAsync, and the loop goes on to schedule the
        /// next day.
        /// </summary>
        protected abstract Task DoWorkAsync(CancellationToken cancellationToken);

        /// <summary>
        /// متد عمومی استاندارد برای تهیه پشتیبان فیزیکی از دیتابیس‌ها با کنترل اسکِشِن مقایسه‌ای (Cooldown Window)
        /// </summary>
        protected async Task<bool> ShouldRunAndBackupAsync(DbContext dbContext, string moduleName, int retentionDays, int cooldownHours, CancellationToken ct)
        {
            // Only the connection string is taken from the context; the raw overload opens its own
            // SqlConnection.
            var connection = dbContext.Database.GetDbConnection();
            return await ShouldRunAndBackupRawAsync(connection.ConnectionString, moduleName, retentionDays, cooldownHours, ct);
        }

        /// <summary>
        /// Returns false only when a backup of the same module and database is younger than
        /// cooldownHours; every other path returns true, including a missing database name and any
        /// failure caught below.
        /// </summary>
        protected async Task<bool> ShouldRunAndBackupRawAsync(string connectionString, string moduleName, int retentionDays, int cooldownHours, CancellationToken ct)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();

                // استفاده از مسیر بکاپ تعریف شده در appsettings.json یا فولدر پیش‌فرض
                string backupPath = config["StorageSettings:BackupPath"] ?? Path.Combine(AppContext.BaseDirectory, "QuanobexBackups");
                // When StorageSettings:BackupPath is unset, backups go to a QuanobexBackups folder
                // under the application base directory, which is created here if absent.
                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }
                // The database name comes from the connection string's Initial Catalog; without it
                // the method logs and returns true without backing up.
                var builder = new SqlConnectionStringBuilder(connectionString);
                string dbName = builder.InitialCatalog;

                if (string.IsNullOrEmpty(dbName))
                {
                    _logger.LogWarning("بکاپ لغو شد: نام دیتابیس در کانکشن استرینگ {Module} یافت نشد.", moduleName);
                    return true;
                }

                // ------------------------------------------------------------------------
                // تشخیص قوی و مقایسه‌ای پنجره زمانی: سرور نباید در این ساعت قبلاً بکاپ گرفته باشد
                // ------------------------------------------------------------------------
                var dirInfo = new DirectoryInfo(backupPath);
                // Backup files are named moduleName_dbName_timestamp.bak, so this pattern finds
                // only this module's backups of this database; the newest by creation time decides
                // the cooldown.
                var lastBackupFile = dirInfo.GetFiles($"{moduleName}_{dbName}_*.bak")
                                            .OrderByDescending(f => f.CreationTime)
                                            .FirstOrDefault();

                if (lastBackupFile != null)
                {
                    // Example: with cooldownHours 20, a last backup created at 08:00 and a current
                    // time of 02:00 the next day, 18 hours have passed; 18 < 20, so this run is
                    // skipped.
                    var timeSinceLastBackup = TrueAppTime.TehranTime - lastBackupFile.CreationTime;
                    if (timeSinceLastBackup.TotalHours < cooldownHours)
                    {
                        _logger.LogInformation("بکاپ اخیر ماژول {Module} ({DbName}) کمتر از {Cooldown} ساعت پیش گرفته شده است. لغو اجرای مجدد.", moduleName, dbName, cooldownHours);
                        return false;
                    }
                }

                // تولید نام منحصربه‌فرد فایل بکاپ همراه با نام دیتابیس و تاریخ/زمان تقویمی
                string backupFileName = $"{moduleName}_{dbName}_{TrueAppTime.TehranTime:yyyyMMdd_HHmm}.bak";
                string fullPath = Path.Combine(backupPath, backupFileName);

                _logger.LogInformation("در حال بکاپ‌گیری از دیتابیس {DbName} (ماژول {Module}) در مسیر {Path}", dbName, moduleName, fullPath);

                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync(ct);

                using var cmd = connection.CreateCommand();
                // بکاپ فیزیکی استاندارد ساده (Simple Recovery Model)
                cmd.CommandText = "BACKUP DATABASE @dbName TO DISK = @fullPath WITH FORMAT, COMPRESSION";
                cmd.CommandTimeout = 0; // بدون محدودیت زمانی؛ لغو فقط از طریق توکن انجام می‌شود
                cmd.Parameters.AddWithValue("@dbName", dbName);
                cmd.Parameters.AddWithValue("@fullPath", fullPath);
                // The database name and path are passed as parameters rather than concatenated
                // into the statement; if this throws, the outer catch logs it, and neither pruning
                // nor index maintenance runs.
                await cmd.ExecuteNonQueryAsync(ct);

                // پاکسازی و حذف فایل‌های قدیمی‌تر از تعداد نگهداری روز (مشخص شده توسط ماژول)
                _logger.LogInformation("بکاپ ایجاد شد. پاکسازی فایل‌های قدیمی‌تر از {Days} روز...", retentionDays);

                // Example: with retentionDays 7 and the current time at 03:00 on day 10, files
                // created before 03:00 on day 3 are deleted and the rest are kept.
                foreach (var f in dirInfo.GetFiles($"{moduleName}_{dbName}_*.bak").Where(f => f.CreationTime < TrueAppTime.TehranTime.AddDays(-retentionDays)))
                {
                    try
                    {
                        // A failed delete is logged as a warning and the loop moves on, so one
                        // locked file stops neither pruning nor the index step.
                        f.Delete();
                        _logger.LogInformation("بکاپ قدیمی حذف شد: {FileName}", f.Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "خطا در حذف بکاپ: {FileName}", f.Name);
                    }
                }
                // -----------------------------------------------------------------
                // یکپارچه‌سازی و نگهداری ایندکس‌های پراکنده‌شده (Optimize/Rebuild Indexes)
                // پس از بکاپ‌گیری موفق دیتابیس اجرا می‌شود
                // مستثنی‌سازی کامل دیتابیس‌های لگسی میدان برای جلوگیری از اتلاف منابع و انجماد سرور
                // -----------------------------------------------------------------
                if (moduleName.Equals("Legacy", StringComparison.OrdinalIgnoreCase) || dbName.StartsWith("Meydan_", StringComparison.OrdinalIgnoreCase))
                {
                    // Reached when the module is Legacy in any casing or the database name has the
                    // listed prefix; the backup and pruning above still ran, and only index
                    // maintenance is skipped.
                    _logger.LogInformation("دیتابیس لگسی ({DbName}) از عملیات نگهداری و یکپارچه‌سازی ایندکس‌ها مستثنی شد.", dbName);
                }
                else
                {
                    // Index maintenance has its own try, so a failure here is logged as an error
                    // while the method still returns true after a completed backup.
                    try
                    {
                        _logger.LogInformation("شروع عملیات نگهداری و یکپارچه‌سازی ایندکس‌ها برای دیتابیس {DbName}...", dbName);

                        // اسکریپت T-SQL داینامیک برای استخراج تمام ایندکس‌های دیتابیس جاری همراه با درصد تکه‌تکه شدن مطلق
                        string indexMaintenanceSql = @"
                    SET QUOTED_IDENTIFIER ON;
                    SET ANSI_NULLS ON;
                    
                    DECLARE @SchemaName VARCHAR(255);
                    DECLARE @TableName VARCHAR(255);
                    DECLARE @IndexName VARCHAR(255);
                    DECLARE @Fragmentation FLOAT;
                    DECLARE @Sql NVARCHAR(MAX);

                    DECLARE IndexCursor CURSOR FOR
                    SELECT 
                        OBJECT_SCHEMA_NAME(ips.object_id) AS SchemaName,
                        OBJECT_NAME(ips.object_id) AS TableName,
                        i.name AS IndexName,
                        ips.avg_fragmentation_in_percent
                    FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ips
                    INNER JOIN sys.indexes i ON ips.object_id = i.object_id AND ips.index_id = i.index_id
                    WHERE ips.avg_fragmentation_in_percent > 10 AND i.name IS NOT NULL;

                    OPEN IndexCursor;
                    FETCH NEXT FROM IndexCursor INTO @SchemaName, @TableName, @IndexName, @Fragmentation;

                    WHILE @@FETCH_STATUS = 0
                    BEGIN
                        IF @Fragmentation > 30.0
                            SET @Sql = 'ALTER INDEX [' + @IndexName + '] ON [' + @SchemaName + '].[' + @TableName + '] REBUILD;';
                        ELSE
                            SET @Sql = 'ALTER INDEX [' + @IndexName + '] ON [' + @SchemaName + '].[' + @TableName + '] REORGANIZE;';

                        EXEC sp_executesql @Sql;
                        FETCH NEXT FROM IndexCursor INTO @SchemaName, @TableName, @IndexName, @Fragmentation;
                    END

                    CLOSE IndexCursor;
                    DEALLOCATE IndexCursor;";

                        // The script walks every named index with more than 10 percent
                        // fragmentation and rebuilds those above 30 percent, reorganizing the
                        // rest; for example, 45 percent rebuilds, 20 percent reorganizes and 8
                        // percent is left alone. Clearing removes the backup's @dbName and
                        // @fullPath before the command is reused.
                        cmd.Parameters.Clear();
                        cmd.CommandText = indexMaintenanceSql;
                        cmd.CommandTimeout = 900; // تایم‌اوت 15 دقیقه برای جلوگیری از خطای تایم‌اوت در دیتابیس‌های حجیم
                        // Unlike the backup, this step is bounded, and a timeout lands in the
                        // catch below.
                        await cmd.ExecuteNonQueryAsync(ct);

                        _logger.LogInformation("عملیات نگهداری ایندکس‌ها برای دیتابیس {DbName} با موفقیت انجام شد.", dbName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "خطا در عملیات یکپارچه‌سازی ایندکس‌های دیتابیس {DbName}", dbName);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Catches failures from configuration, connection string parsing, the backup
                // command and pruning; only the logged error tells them apart from a success.
                _logger.LogError(ex, "خطا در بکاپ‌گیری ماژول {Module}", moduleName);
                return true; // در صورت خطا هم True برمی‌گردانیم تا در اجرای بعدی دوباره تلاش شود
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                var now = TrueAppTime.TehranTime;
                var (targetHour, targetMinute) = await GetScheduleTimeAsync(stoppingToken);

                var todayRunTime = new DateTime(now.Year, now.Month, now.Day, targetHour, targetMinute, 0);

                // در صورت گذشتن ساعت اجرای امروز، زمان اجرا به فردا منتقل می‌شود
                if (now > todayRunTime)
                {
                    // Example: at 22:00 with a target of 02:30, today's 02:30 has already passed,
                    // so the run moves to 02:30 tomorrow and the delay is 4.5 hours.
                    todayRunTime = todayRunTime.AddDays(1);
                }

                var delay = todayRunTime - now;

                _logger.LogInformation($"[ScheduledWorker] Next run scheduled for {todayRunTime} (in {delay.TotalHours:F1} hours)");

                // If the host stops during the wait, Task.Delay throws on cancellation; this await
                // is outside the try, so the exception leaves ExecuteAsync instead of being logged
                // as a task failure.
                await Task.Delay(delay, stoppingToken);

                if (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        _logger.LogInformation($"[ScheduledWorker] Starting task execution...");
                        // Failures are caught and logged so one bad run does not end the loop; the
                        // next iteration schedules the following day's run.
                        await DoWorkAsync(stoppingToken);
                        _logger.LogInformation($"[ScheduledWorker] Task executed successfully.");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"[ScheduledWorker] Task execution failed.");
                    }
                }
            }
        }
    }
}
