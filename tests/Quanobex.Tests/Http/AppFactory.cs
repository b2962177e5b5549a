using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OutsideServices;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Tests.Http;

/// <summary>
/// Starts the program as README does: the SQL Server stand-in switched on, databases and uploads
/// in a fresh folder, and the seeded SMS and messenger settings pointed at the outside-services
/// stand-in on a loopback port. Tests share one instance per collection.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>, IAsyncLifetime
{
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "quanobex-tests-" + Guid.NewGuid().ToString("N"));
    public WebApplication Outside { get; } = OutsideServicesApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
    public HttpClient OutsideClient { get; private set; } = null!;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting(WebHostDefaults.HostingStartupAssembliesKey, "SqlServerStandIn");
        builder.UseSetting("SqlServerStandIn:DataFolder", Path.Combine(DataFolder, "db"));
        builder.UseSetting("StorageSettings:BasePath", Path.Combine(DataFolder, "uploads"));
        builder.UseSetting("StorageSettings:BackupPath", Path.Combine(DataFolder, "backups"));
    }

    public async Task InitializeAsync()
    {
        await Outside.StartAsync();
        var outsideUrl = Outside.Urls.First();
        OutsideClient = new HttpClient { BaseAddress = new Uri(outsideUrl) };

        using var scope = Services.CreateScope();
        var settings = (ISettingService)scope.ServiceProvider.GetRequiredService<IGlobalSettingService>();
        var sms = await settings.GetValueAsync("Global.SmsSettings", new SmsGlobalSettingsDto());
        sms.BaseUrl = outsideUrl + "/sms/";
        await settings.SetValueAsync("Global.SmsSettings", sms);
        var messengers = await settings.GetValueAsync("Global.MessengerSettings", new MessengerGlobalSettingsDto());
        messengers.Bale.ApiUrl = outsideUrl + "/bale/bot{token}/sendMessage";
        messengers.Eitaa.ApiUrl = outsideUrl + "/eitaa/bot{token}/sendMessage";
        messengers.Rubika.ApiUrl = outsideUrl + "/rubika/{token}/sendMessage";
        await settings.SetValueAsync("Global.MessengerSettings", messengers);
    }

    /// <summary>What the outside-services stand-in received, as its GET /sent lists it.</summary>
    public async Task<JsonElement[]> SentAsync() => (await OutsideClient.GetFromJsonAsync<JsonElement[]>("/sent"))!;

    /// <summary>A client logged in through /api/auth/login (the seeded admin by default).</summary>
    public async Task<HttpClient> LoginAsync(string username = "admin", string password = "CHANGE_ME_ADMIN_PASSWORD")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username, password });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        return client;
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await Outside.DisposeAsync();
        Dispose();
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFactory>;
