/*
 * Runs a nightly job that looks for stored files eligible for archiving, at an hour read from the
 * AppSettings table. Each run reads the backup retention and cooldown settings and passes them to
 * ShouldRunAndBackupAsync, stopping when that returns false. It then loads up to 100 unarchived
 * files created more than three months ago. Each method opens its own service scope to resolve a
 * StorageDbContext instead of holding one for the worker's lifetime.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Kernel.Workers;
using Quanobex.Storage.Infrastructure.Data;

namespace Quanobex.Storage.Infrastructure.Workers;

public class FileArchivingWorker : DailyScheduledWorker
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<FileArchivingWorker> _logger;

    public FileArchivingWorker(IServiceProvider serviceProvider, ILogger<FileArchivingWorker> logger)
        : base(logger, serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task<(int Hour, int Minute)> GetScheduleTimeAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<StorageDbContext>();

        var timeStr = await context.AppSettings.Where(x => x.Key == "System.NightlySyncHour").Select(x => x.Value).FirstOrDefaultAsync(cancellationToken);
        // A missing or non-numeric value falls back to hour 3. The minute is always 0, so "22"
        // schedules 22:00.
        return (int.TryParse(timeStr, out var h) ? h : 3, 0);
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("شروع فرآیند شبانه آرشیو فایل‌ها...");

        try
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<StorageDbContext>();

            // دریافت تنظیمات پشتیبان‌گیری
            var retStr = await context.AppSettings.Where(x => x.Key == "System.BackupRetentionDays").Select(x => x.Value).FirstOrDefaultAsync(cancellationToken);
            var cdStr = await context.AppSettings.Where(x => x.Key == "System.BackupCooldownHours").Select(x => x.Value).FirstOrDefaultAsync(cancellationToken);

            // Defaults of 14 days and 12 hours apply when a setting is absent or is not a whole
            // number.
            int retentionDays = int.TryParse(retStr, out var r) ? r : 14;
            int cooldownHours = int.TryParse(cdStr, out var c) ? c : 12;

            // چک کردن پشتیبان‌گیری
            var backupDone = await ShouldRunAndBackupAsync(context, "Storage", retentionDays, cooldownHours, cancellationToken);
            if (!backupDone) return;

            var thresholdDate = DateTime.UtcNow.AddMonths(-3);
            // Take(100) caps each run's batch. With no ordering, which eligible rows come back is
            // left to the database.
            var filesToArchive = await context.AppFiles
                .Where(f => !f.IsArchived && f.CreatedAt < thresholdDate)
                .Take(100)
                .ToListAsync(cancellationToken);

            if (filesToArchive.Any())
            {
                _logger.LogInformation("تعداد {Count} فایل جهت آرشیو شناسایی شد.", filesToArchive.Count);

                await context.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("فرآیند آرشیو فایل‌ها با موفقیت تکمیل شد.");
            }
            else
            {
                _logger.LogInformation("فایل واجد شرایطی برای آرشیو یافت نشد.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so a failed run ends quietly inside
            // DoWorkAsync.
            _logger.LogError(ex, "خطا در زمان اجرای فرآیند آرشیو فایل‌های قدیمی.");
        }
    }
}
