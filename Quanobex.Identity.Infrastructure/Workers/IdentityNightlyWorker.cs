/*
 * Runs the Identity module's nightly job on a daily schedule whose hour comes from a global
 * setting. Each call resolves its services from a fresh scope. Each run reads retention and
 * cooldown settings and passes them to the inherited ShouldRunAndBackupAsync check.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quanobex.Identity.Infrastructure.Data;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Workers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Identity.Infrastructure.Workers;

public class IdentityNightlyWorker : DailyScheduledWorker
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<IdentityNightlyWorker> _logger;
    
    public IdentityNightlyWorker(
        IServiceProvider serviceProvider, 
        ILogger<IdentityNightlyWorker> logger) : base(logger, serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// The hour is read on every call from System.NightlySyncHour with a default of 2, and the
    /// minute is fixed at 0, so a setting of 2 yields (2, 0).
    /// </summary>
    protected override async Task<(int Hour, int Minute)> GetScheduleTimeAsync(CancellationToken cancellationToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var globalSettings = scope.ServiceProvider.GetRequiredService<IGlobalSettingService>();
        int syncHour = await globalSettings.GetValueAsync<int>("System.NightlySyncHour", 2, cancellationToken);
        return (syncHour, 0);
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("شروع عملیات پردازش شبانه ماژول احراز هویت (بکاپ‌گیری)...");
        
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<IdentityDbContext>();
            var globalSettings = scope.ServiceProvider.GetRequiredService<IGlobalSettingService>();
            
            // The defaults of 14 days and 12 hours are passed to GetValueAsync. Both values go
            // unchanged to the inherited check, together with the label Identity.
            int retentionDays = await globalSettings.GetValueAsync<int>("System.BackupRetentionDays", 14, cancellationToken);
            int cooldownHours = await globalSettings.GetValueAsync<int>("System.BackupCooldownHours", 12, cancellationToken);
            
            bool shouldProceed = await ShouldRunAndBackupAsync(dbContext, "Identity", retentionDays, cooldownHours, cancellationToken);
            
            // A false result ends the run early, without the completion log.
            if (!shouldProceed)
            {
                return; 
            }

            _logger.LogInformation("پردازش شبانه ماژول احراز هویت به پایان رسید.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "خطا در پردازش شبانه ماژول احراز هویت.");
            // The error is logged here and then rethrown to the calling base worker.
            throw; 
        }
    }
}
