using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Quanobex.Tests.Http;

/// <summary>
/// Starts the program as README does: the SQL Server stand-in switched on, databases and uploads
/// in a fresh folder. Tests share one instance per collection.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "quanobex-tests-" + Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting(WebHostDefaults.HostingStartupAssembliesKey, "SqlServerStandIn");
        builder.UseSetting("SqlServerStandIn:DataFolder", Path.Combine(DataFolder, "db"));
        builder.UseSetting("StorageSettings:BasePath", Path.Combine(DataFolder, "uploads"));
        builder.UseSetting("StorageSettings:BackupPath", Path.Combine(DataFolder, "backups"));
    }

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
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFactory>;
