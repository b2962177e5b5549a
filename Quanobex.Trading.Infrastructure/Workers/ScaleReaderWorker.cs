/*
 * Turns raw serial-port weight frames into one notification per settled weight. ExecuteAsync reads
 * the settings once, at start, and then starts one read loop per configured port. Each loop passes
 * every received line to Observe, or calls CheckStable when a read times out, and broadcasts
 * whatever those return through SendAsync. All loops share _readings, keyed by scale id. Each loop
 * only reports entries tagged with its own port, so two loops never report the same scale.
 * Settings changes take effect only after the worker restarts.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quanobex.Shared.Application.Constants;
using Quanobex.Shared.Application.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Trading.Infrastructure.Workers;

/// <summary>
/// Reads the truck scales on the serial ports in System.ScaleComPorts at System.ScaleBaudRate.
/// Each line carries a weight, optionally after a one-digit channel ("2:1250.5"); the scale id is
/// the port name plus the channel (COM71, COM72 …, as in System.ScaleColors). A weight that stays
/// the same for System.ScaleStableSeconds is sent once as ScaleWeightReceived. A port that is
/// missing or fails is logged and opened again later; the worker never stops the program.
/// </summary>
public class ScaleReaderWorker : BackgroundService
{
    /// <summary>
    /// Wait between a port failure and the next attempt to open it.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Anchored at the start only, so trailing units or a carriage return are ignored. "2:1250.5
    /// kg" gives ch "2" and w "1250.5", and "  +980" gives an empty ch and w "+980".
    /// </summary>
    private static readonly Regex FrameRegex = new(@"^\s*(?:(?<ch>\d)\s*[:,;=]\s*)?(?<w>[-+]?\d+(?:[.,]\d+)?)", RegexOptions.Compiled);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ScaleReaderWorker> _logger;
    /// <summary>
    /// Concurrent because the per-port loops run in parallel on the thread pool and all update this
    /// map.
    /// </summary>
    private readonly ConcurrentDictionary<string, Reading> _readings = new();
    /// <summary>
    /// How long a weight must stay unchanged before it is reported. It is replaced from settings
    /// before any loop starts.
    /// </summary>
    private TimeSpan _stableFor = TimeSpan.FromSeconds(1);

    /// <summary>
    /// State of one scale: its port, the last weight, when that weight first appeared, and whether
    /// the current steady period has been reported.
    /// </summary>
    private sealed class Reading
    {
        public string Port = string.Empty;
        public decimal Weight;
        public DateTime Since;
        public bool Sent;
    }

    public ScaleReaderWorker(IServiceScopeFactory scopeFactory, ILogger<ScaleReaderWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        List<string> ports;
        int baudRate;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingService>();
            // Defaults apply when a setting is absent: COM7 and COM8, 9600 baud, and 1 second.
            ports = await settings.GetValueAsync<List<string>>("System.ScaleComPorts", new List<string> { "COM7", "COM8" }, stoppingToken);
            baudRate = await settings.GetValueAsync<int>("System.ScaleBaudRate", 9600, stoppingToken);
            var stableSeconds = await settings.GetValueAsync<int>("System.ScaleStableSeconds", 1, stoppingToken);
            _stableFor = TimeSpan.FromSeconds(stableSeconds);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // If the settings cannot be read, the worker logs and returns, so no scale is read for
            // the rest of the process lifetime. The exception filter lets exceptions raised during
            // shutdown propagate instead.
            _logger.LogError(ex, "تنظیمات باسکول خوانده نشد؛ خواندن باسکول غیرفعال است.");
            return;
        }

        // Blank entries are dropped and each remaining distinct entry gets its own loop. An empty
        // list makes WhenAll finish at once.
        var loops = (ports ?? new List<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct()
            .Select(p => Task.Run(() => ReadPortLoopAsync(p.Trim(), baudRate, stoppingToken), stoppingToken));
        try
        {
            await Task.WhenAll(loops);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReadPortLoopAsync(string portName, int baudRate, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The 1000 ms timeout makes ReadLine return at least once a second even when a
                // scale is silent, so a steady weight still becomes stable. The using disposes the
                // port before the retry delay.
                using var port = new SerialPort(portName, baudRate) { ReadTimeout = 1000, NewLine = "\n" };
                port.Open();
                _logger.LogInformation("پورت باسکول {Port} باز شد.", portName);

                while (!ct.IsCancellationRequested)
                {
                    string line;
                    try
                    {
                        line = port.ReadLine();
                    }
                    catch (TimeoutException)
                    {
                        // No new frame: a weight that has been standing still may become stable now.
                        line = string.Empty;
                    }

                    // Observe and CheckStable both return only the weights that crossed the
                    // stability threshold on this call.
                    var stable = line.Length > 0 ? Observe(portName, line, DateTime.UtcNow) : CheckStable(portName, DateTime.UtcNow);
                    foreach (var s in stable)
                        await SendAsync(s.ScaleId, s.Weight);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack, because this repeats every RetryDelay
                // while a port is missing.
                _logger.LogWarning("پورت باسکول {Port} در دسترس نیست ({Message}). تلاش مجدد پس از {Seconds} ثانیه.", portName, ex.Message, RetryDelay.TotalSeconds);
            }

            try
            {
                await Task.Delay(RetryDelay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Takes one line read from a port at the given time and returns the weights that have just
    /// become stable (at most one per scale id and stable period).
    /// </summary>
    public List<(string ScaleId, decimal Weight)> Observe(string portName, string line, DateTime now)
    {
        // A line that does not match or parse still reaches CheckStable, so it acts like a
        // timeout.
        var match = FrameRegex.Match(line);
        if (match.Success &&
            decimal.TryParse(match.Groups["w"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var weight))
        {
            // The channel digit is appended to the port name, so "COM7" with channel 2 becomes
            // "COM72", and a line without a channel uses "COM7" itself.
            var scaleId = portName + match.Groups["ch"].Value;
            _readings.AddOrUpdate(scaleId,
                _ => new Reading { Port = portName, Weight = weight, Since = now },
                (_, r) =>
                {
                    // A repeated weight keeps Since and Sent, so a steady value is reported once.
                    // With a 1-second setting, 1250 at t, t+0.5 and t+1.0 is returned at t+1.0 and
                    // not again, while 1260 at t+2 restarts the timer.
                    if (r.Weight != weight)
                    {
                        r.Weight = weight;
                        r.Since = now;
                        r.Sent = false;
                    }
                    return r;
                });
        }
        return CheckStable(portName, now);
    }

    private List<(string ScaleId, decimal Weight)> CheckStable(string portName, DateTime now)
    {
        var result = new List<(string, decimal)>();
        foreach (var (scaleId, r) in _readings)
        {
            if (r.Port != portName) continue;
            // Sent is set before returning, so the same steady period is never returned twice.
            if (!r.Sent && now - r.Since >= _stableFor)
            {
                r.Sent = true;
                result.Add((scaleId, r.Weight));
            }
        }
        return result;
    }

    /// <summary>
    /// Each broadcast uses its own scope. A failure is logged and swallowed so that the read loop
    /// keeps running.
    /// </summary>
    private async Task SendAsync(string scaleId, decimal weight)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var notifications = scope.ServiceProvider.GetRequiredService<IAppNotificationService>();
            await notifications.SendToAllAsync(SignalREvents.ScaleWeightReceived, new { ScaleId = scaleId, Weight = weight, IsStable = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ارسال وزن باسکول {ScaleId} انجام نشد.", scaleId);
        }
    }
}
