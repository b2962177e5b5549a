/*
 * Starts a small web app on the loopback as the SMS provider's send endpoint and points the SMS
 * global settings at its URL. It then configures a ModuleTestHost that holds only the chat module.
 * Tests run code through As, which sets the shared Host.User before opening a scope, so calls must
 * be awaited one at a time. Dispose closes the host, then the listener.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Chat.Module;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Tests.Common;

namespace Quanobex.Tests.Chat;

/// <summary>
/// The chat module on the stand-in, with an SMS provider listener on the loopback that fails the
/// numbers in Failing, and chat users made through Identity's UserRegistered event.
/// </summary>
public sealed class ChatTestKit : IDisposable
{
    public ModuleTestHost Host { get; }
    /// <summary>
    /// Holds each request's recipient in arrival order, and failed sends are recorded too.
    /// </summary>
    public List<string> SmsReceived { get; } = new();
    public HashSet<string> Failing { get; } = new();
    private readonly WebApplication _sms;

    public ChatTestKit(Action<IServiceCollection>? services = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; the bound URL is read back after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _sms = builder.Build();
        _sms.MapPost("/send", async (HttpRequest request) =>
        {
            var body = await System.Text.Json.JsonDocument.ParseAsync(request.Body);
            // Only the first entry of params.recipients is read and recorded.
            var to = body.RootElement.GetProperty("params").GetProperty("recipients")[0].GetString()!;
            lock (SmsReceived) SmsReceived.Add(to);
            // The number is recorded before the status is chosen, so a 500 still counts as
            // received.
            return Failing.Contains(to) ? Results.StatusCode(500) : Results.Ok(new { status = "OK" });
        });
        // Blocks until the listener is bound, so _sms.Urls holds the real port below.
        _sms.StartAsync().Wait();

        var settings = new SmsGlobalSettingsDto { BaseUrl = _sms.Urls.First(), ApiKey = "test", AdminNotificationMobiles = new() };
        Host = new ModuleTestHost(new IModule[] { new ChatModuleDefinition() }, services: s =>
        {
            // The caller's delegate runs after this registration, so a later IGlobalSettingService
            // registered there is the one GetRequiredService resolves.
            s.AddSingleton<IGlobalSettingService>(new TestGlobalSettings(settings));
            services?.Invoke(s);
        }).Configure();
    }

    public T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Runs the action in a new scope as the given user (id, name).</summary>
    public async Task As(string userId, Func<IServiceScope, Task> action)
    {
        // The identity is set on the shared host user and stays set after the action returns.
        Host.User.UserId = userId;
        Host.User.Username = Host.User.DisplayName = "user" + userId;
        using var scope = Host.Scope();
        await action(scope);
    }

    public async Task PublishAsync<T>(T integrationEvent) where T : IIntegrationEvent
    {
        using var scope = Host.Scope();
        await Get<IEventPublisher>(scope).PublishAsync(integrationEvent);
    }

    public void Dispose()
    {
        Host.Dispose();
        _sms.StopAsync().Wait();
    }

    private sealed class TestGlobalSettings(SmsGlobalSettingsDto sms) : IGlobalSettingService
    {
        /// <summary>
        /// Only "Global.SmsSettings" gets an answer; any other key returns the caller's default.
        /// </summary>
        public Task<T> GetValueAsync<T>(string key, T defaultValue, CancellationToken ct = default) =>
            Task.FromResult(key == "Global.SmsSettings" ? (T)(object)sms : defaultValue);
    }
}
