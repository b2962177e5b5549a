/*
 * Exercises three server features end to end over HTTP against the shared app fixture: the sync
 * endpoints, the SMS test endpoints with their permission check, and the scale reader. The scale
 * test links two pseudo-terminals with socat. It points the scale setting at one end and starts a
 * second host that reads that setting. It listens on the SignalR hub for the weight written to the
 * other end. Afterwards it puts the setting back, because the fixture is shared.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Kernel.Interfaces;
using static Quanobex.Tests.Http.Trading.TradingApi;

namespace Quanobex.Tests.Http.Trading;

/// <summary>
/// Every test class in the "app" collection shares one AppFactory, and xUnit runs them one after
/// another, so settings changed here stay visible to later tests unless they are restored.
/// </summary>
[Collection("app")]
public class SyncSmsScaleHttpTests(AppFactory app)
{
    [Fact]
    public async Task Sync_status_pending_records_and_the_legacy_server_sync()
    {
        var c = await app.LoginAsync();
        await ProductAsync(c, Tag());
        // A sync must not already be running, or the status check and the failed sync below would
        // race with it.
        Assert.False((await c.Get("sync/status")).GetProperty("isSyncRunning").GetBoolean());
        // With pageSize=2 the page holds exactly two rows, while totalCount still counts every
        // pending record.
        var pending = await c.Get("sync/pending-records?page=1&pageSize=2");
        Assert.True(pending.Int("totalCount") > 2);
        Assert.Equal(2, pending.Data().Length);

        // The legacy accounting server isn't here: the sync ends at its connection.
        var (status, body) = await c.Call(HttpMethod.Post, "sync/sync-base-data");
        // Call is used instead of Post because Post would fail the test on any status of 300 or
        // above.
        Assert.Equal(500, status);
        Assert.Contains("error", body);
        // The background trigger goes through Post, so it must still answer below 300 after the
        // direct sync failed.
        await c.Post("sync/trigger-background");
    }

    [Fact]
    public async Task Sms_test_sends_by_template_and_raw_through_the_sms_provider()
    {
        var c = await app.LoginAsync();
        var (templateMobile, rawMobile) = (Mobile(), Mobile());
        await c.Post("sms-test/send-by-template", new { mobile = templateMobile, templateKey = "ManifestGradingCompleted", parameters = new Dictionary<string, string> { ["shipperName"] = "آزمون" } });
        await c.Post("sms-test/raw-send", new { mobile = rawMobile, message = "پیام آزمایشی" });
        // The match drops the leading 0, so the sent message only needs to contain the rest of the
        // number.
        Assert.True(await ReceivedAsync(app, templateMobile[1..]));
        Assert.True(await ReceivedAsync(app, rawMobile[1..]));
        Assert.Equal(400, (await c.Call(HttpMethod.Post, "sms-test/send-by-template", new { mobile = rawMobile, templateKey = "NoSuchTemplate" })).Status);
        // Sending asks for the SMS send permission, which a new user doesn't have.
        var name = Tag();
        // The path starts with '/', so Call sends it unchanged instead of putting it under
        // /api/trading/.
        await c.Post("/api/identity/users", new { username = name, password = "pw1", displayName = name });
        Assert.Equal(403, (await (await app.LoginAsync(name, "pw1")).Call(HttpMethod.Post, "sms-test/raw-send", new { mobile = rawMobile, message = "پیام" })).Status);
    }

    /// <summary>
    /// A pseudo-terminal pair (socat) stands in for a scale; a program started with
    /// System.ScaleComPorts pointed at one end sends the weight written to the other end.
    /// </summary>
    [Fact]
    public async Task Scale_reader_sends_a_stable_weight_from_a_pseudo_terminal_scale()
    {
        // A temporary directory holds the two symlinks socat creates, one for each
        // pseudo-terminal.
        var dir = Directory.CreateTempSubdirectory("scale").FullName;
        var (port, feed) = (Path.Combine(dir, "scale"), Path.Combine(dir, "feed"));
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={feed}");
        // Waits at most 50 × 100 ms = 5 s for socat to create both links.
        for (var i = 0; i < 50 && !(File.Exists(port) && File.Exists(feed)); i++) await Task.Delay(100);

        // The setting is written before the second host below is built, so that host starts with
        // the pseudo-terminal as its scale port.
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISettingService>().SetValueAsync("System.ScaleComPorts", new List<string> { port });
        // Takes the bearer token from a logged-in client so the hub connection authenticates as
        // the same user.
        var token = (await app.LoginAsync()).DefaultRequestHeaders.Authorization!.Parameter;
        try
        {
            // An empty builder still yields a separate host, whose startup picks up the new
            // setting.
            await using var scaleApp = app.WithWebHostBuilder(_ => { });
            var hub = new HubConnectionBuilder().WithUrl(new Uri(scaleApp.Server.BaseAddress, "hubs/app"), o =>
            {
                // Requests go through the in-memory test server's handler, and long polling uses
                // plain HTTP requests that this handler can carry.
                o.HttpMessageHandlerFactory = _ => scaleApp.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
                o.AccessTokenProvider = () => Task.FromResult<string?>(token);
            }).Build();
            var weight = new TaskCompletionSource<JsonElement>();
            // TrySetResult ignores later weights, so repeated readings don't throw.
            hub.On<JsonElement>("ScaleWeightReceived", w => weight.TrySetResult(w));
            // The hub is started before anything is written, so the first weight event can't be
            // missed.
            await hub.StartAsync();

            // The feed stays open while waiting: closing it ends socat and with it the scale's end.
            await using var writer = new StreamWriter(new FileStream(feed, FileMode.Open, FileAccess.Write)) { AutoFlush = true };
            await writer.WriteAsync("ST,GS\n1:1250\n");
            var received = await weight.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // The expected id is the port path with "1" appended, matching the "1:" before the
            // weight 1250 in the written line.
            Assert.Equal((port + "1", 1250m), (received.GetProperty("scaleId").GetString(), received.GetProperty("weight").GetDecimal()));
            await hub.DisposeAsync();
        }
        finally
        {
            // Runs even on failure, so socat and the setting never outlive the test.
            socat.Kill();
            using var scope = app.Services.CreateScope();
            // Restores the two-port list that later tests in the shared collection expect.
            await scope.ServiceProvider.GetRequiredService<ISettingService>().SetValueAsync("System.ScaleComPorts", new List<string> { "COM7", "COM8" });
        }
    }
}
