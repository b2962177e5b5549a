/*
 * Periodically cancels expired drafts across several trading areas. ExecuteAsync runs RunOnceAsync
 * immediately and then waits Period after each run finishes, so runs are spaced by an hour plus
 * the sweep time. RunOnceAsync creates one scope and runs the sweeps one after another in the
 * listed order.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quanobex.Trading.Application.Interfaces;

namespace Quanobex.Trading.Infrastructure.Workers;

/// <summary>
/// Runs the expiry sweeps of the draft documents. Their validity settings are in hours
/// (TemporaryListValidityHours, DraftInvoiceValidityHours, FreightPaymentDraftValidityHours), so the
/// sweep runs once at start and then every hour.
/// </summary>
public class TradingCleanupWorker : BackgroundService
{
    private static readonly TimeSpan Period = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TradingCleanupWorker> _logger;

    public TradingCleanupWorker(IServiceScopeFactory scopeFactory, ILogger<TradingCleanupWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunOnceAsync(stoppingToken);
            try
            {
                await Task.Delay(Period, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One sweep in a fresh scope. A failing sweep is logged and the others still run.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var sp = scope.ServiceProvider;

        // Each service is resolved inside its delegate, so a resolution failure is caught by that
        // sweep's try. All sweeps share one scope and therefore share any scoped dependencies.
        var sweeps = new (string Name, Func<Task> Run)[]
        {
            ("CargoReception", () => sp.GetRequiredService<ICargoReceptionService>().CancelExpiredDraftsAsync(ct)),
            ("CargoDispatch", () => sp.GetRequiredService<ICargoDispatchService>().CancelExpiredDraftsAsync(ct)),
            ("LocationTransfer", () => sp.GetRequiredService<ILocationTransferService>().CancelExpiredDraftsAsync(ct)),
            ("SalesInvoice", () => sp.GetRequiredService<ISalesInvoiceService>().CancelExpiredDraftsAsync(ct)),
            ("TemporaryShippers", () => sp.GetRequiredService<IDriverService>().CleanupExpiredTemporaryShippersAsync(ct)),
            ("FreightPaymentDrafts", () => sp.GetRequiredService<IDriverService>().CancelExpiredFreightPaymentDraftsAsync(ct)),
        };

        foreach (var (name, run) in sweeps)
        {
            // Cancellation is checked between sweeps, and a sweep already running receives the
            // token itself.
            if (ct.IsCancellationRequested) return;
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "خطا در پاکسازی پیش‌نویس‌های منقضی {Area}.", name);
            }
        }
    }
}
