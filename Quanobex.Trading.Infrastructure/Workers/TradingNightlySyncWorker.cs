/*
 * Nightly job built on DailyScheduledWorker, supplying its schedule and its work through the two
 * overrides. DoWorkAsync creates a single scope and runs, in order: the gated trading backup, the
 * legacy backup, the base-data sync with cheques, and the pending-document push. Only the first
 * step can stop the run. Each later step has its own try, so a failure is logged and the following
 * steps still run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Workers;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Infrastructure.Data;

namespace Quanobex.Trading.Infrastructure.Workers;

/// <summary>
/// Nightly run at System.NightlySyncHour: backs up the trading database (and the legacy one), then
/// pulls base data with cheques from the legacy system and pushes the pending documents.
/// </summary>
public class TradingNightlySyncWorker : DailyScheduledWorker
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<TradingNightlySyncWorker> _logger;

    public TradingNightlySyncWorker(
        IServiceProvider serviceProvider,
        ILogger<TradingNightlySyncWorker> logger) : base(logger, serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task<(int Hour, int Minute)> GetScheduleTimeAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingService>();
        // The minute is always 0, so a setting of 3 schedules the run for 03:00. The hour defaults
        // to 1.
        int syncHour = await settings.GetValueAsync<int>("System.NightlySyncHour", 1, cancellationToken);
        return (syncHour, 0);
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("شروع عملیات پردازش شبانه ماژول تریدینگ (بکاپ و همگام‌سازی)...");

        // The context, the settings and the sync service all come from this one scope, which lasts
        // for the whole run.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingService>();

        // Defaults are 14 days of retention and a 12-hour cooldown, both passed to both backups.
        int retentionDays = await settings.GetValueAsync<int>("System.BackupRetentionDays", 14, cancellationToken);
        int cooldownHours = await settings.GetValueAsync<int>("System.BackupCooldownHours", 12, cancellationToken);

        // False means a backup was taken within the cooldown window: the night's work already ran.
        if (!await ShouldRunAndBackupAsync(dbContext, "Trading", retentionDays, cooldownHours, cancellationToken))
            return;

        try
        {
            var legacyFactory = scope.ServiceProvider.GetRequiredService<ILegacyConnectionFactory>();
            // The legacy backup's result is ignored, so its cooldown never stops the sync steps.
            await ShouldRunAndBackupRawAsync(legacyFactory.GetLatestDatabaseConnection(), "Legacy", retentionDays, cooldownHours, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "بکاپ دیتابیس لگسی انجام نشد.");
        }

        var syncService = scope.ServiceProvider.GetRequiredService<ITradingSyncService>();
        try
        {
            await syncService.SyncBaseDataAsync(includeCheques: true, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در همگام‌سازی شبانه داده‌های پایه.");
        }

        try
        {
            // Runs after the base-data sync even when that sync failed.
            await syncService.SyncPendingDocumentsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در همگام‌سازی شبانه اسناد در انتظار.");
        }

        _logger.LogInformation("پردازش شبانه ماژول تریدینگ به پایان رسید.");
    }
}
