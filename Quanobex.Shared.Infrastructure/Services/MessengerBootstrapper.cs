/*
 * At start-up, reads the messenger settings once and logs each bot's active flag, for information
 * only. If reading fails, a warning is logged and start-up continues. StopAsync has nothing to
 * undo.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Shared.Infrastructure.Services;

/// <summary>
/// At start-up, reads "Global.MessengerSettings" and logs which messenger bots are active.
/// </summary>
public class MessengerBootstrapper(IServiceProvider serviceProvider, ILogger<MessengerBootstrapper> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A hosted service runs outside any request scope. A scope is created here so the
            // setting service can be resolved, and it is disposed when the try block ends.
            using var scope = serviceProvider.CreateScope();
            var globalSettings = scope.ServiceProvider.GetRequiredService<IGlobalSettingService>();
            var settings = await globalSettings.GetValueAsync("Global.MessengerSettings", new MessengerGlobalSettingsDto(), cancellationToken);
            logger.LogInformation("پیام‌رسان‌ها: Bale={Bale}, Eitaa={Eitaa}, Rubika={Rubika}", settings.Bale.IsActive, settings.Eitaa.IsActive, settings.Rubika.IsActive);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "خواندن تنظیمات پیام‌رسان‌ها در شروع برنامه ممکن نشد.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
