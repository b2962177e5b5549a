/*
 * Builds a dependency-injection container holding the shared kernel, application and
 * infrastructure services plus each given module's registrations, over an in-memory configuration
 * whose defaults a caller can override key by key. The constructor only registers services and
 * builds the provider, so callers that need the module databases call Configure next, which hands
 * each module an application builder over that provider. Scope gives per-test scopes, and Dispose
 * releases the provider, its pooled SQLite connections and then the per-host data folder, in that
 * order. One TestCurrentUser instance is shared by every resolved service.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Quanobex.Shared.Application;
using Quanobex.Shared.Infrastructure;
using Quanobex.Shared.Kernel;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Shared.Kernel.Services;
using SqlServerStandIn;

namespace Quanobex.Tests.Common;

/// <summary>
/// Module services as the program registers them, without a web host, on the SQL Server stand-in
/// (a fresh data folder per host). Hosted services are registered but not started.
/// </summary>
public sealed class ModuleTestHost : IDisposable
{
    /// <summary>
    /// Kept so Configure visits the same modules, in the same order, that registered their
    /// services.
    /// </summary>
    private readonly IModule[] _modules;

    /// <summary>
    /// A new GUID in "N" form (32 hex digits, no dashes) makes the folder unique per host; the
    /// initializer runs before the constructor body, so the default settings can already point into
    /// it.
    /// </summary>
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "quanobex-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Registered as the singleton ICurrentUserService instance, so a test that changes these
    /// properties changes what every resolved service sees, even in scopes already created.
    /// </summary>
    public TestCurrentUser User { get; } = new();
    public IConfiguration Configuration { get; }
    public ServiceProvider Services { get; }

    /// <summary>
    /// The services callback runs after the shared registrations and before the modules and
    /// AddSqlServerStandIn, so it can only add to or precede what those later calls register.
    /// </summary>
    public ModuleTestHost(IModule[] modules, IDictionary<string, string?>? settings = null, Action<IServiceCollection>? services = null)
    {
        _modules = modules;
        var values = new Dictionary<string, string?>
        {
            ["ConnectionStrings:IdentityConnection"] = "Server=localhost;Database=Quanobex_Identity;Trusted_Connection=True;TrustServerCertificate=True",
            ["ConnectionStrings:StorageConnection"] = "Server=localhost;Database=Quanobex_Storage;Trusted_Connection=True;TrustServerCertificate=True",
            ["ConnectionStrings:ChatConnection"] = "Server=localhost;Database=Quanobex_Chat;Trusted_Connection=True;TrustServerCertificate=True",
            ["ConnectionStrings:TradingConnection"] = "Server=localhost;Database=Quanobex_Trading;Trusted_Connection=True;TrustServerCertificate=True",
            ["SqlServerStandIn:DataFolder"] = DataFolder,
            ["StorageSettings:BasePath"] = Path.Combine(DataFolder, "uploads"),
            ["StorageSettings:BackupPath"] = Path.Combine(DataFolder, "backups"),
            ["JwtSettings:Secret"] = "test-signing-key-of-at-least-thirty-two-bytes",
            ["JwtSettings:Issuer"] = "Quanobex",
            ["JwtSettings:Audience"] = "Quanobex.Clients",
            ["JwtSettings:AccessTokenExpirationMinutes"] = "60",
        };
        // Caller settings replace defaults with the same key and add any others; a null dictionary
        // leaves the defaults as they are, and a null value keeps the key with no value.
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) values[key] = value;
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var collection = new ServiceCollection();
        collection.AddSingleton(Configuration);
        collection.AddLogging();
        collection.AddMemoryCache();
        collection.AddHttpContextAccessor();
        collection.AddSignalR();
        collection.AddDataProtection();
        collection.AddSharedKernel();
        collection.AddSharedApplicationServices();
        collection.AddSharedInfrastructureServices();
        collection.AddSingleton<ICurrentUserService>(User);
        // TryAdd registers these only when nothing earlier in the collection already provides the
        // type.
        collection.TryAddScoped<AuditableEntityInterceptor>();
        collection.TryAddScoped<IDateTime, SystemDateTime>();
        services?.Invoke(collection);
        // AddSqlServerStandIn comes after the modules and the caller's callback, so it is applied
        // to a collection that already holds all their registrations.
        foreach (var module in modules) module.RegisterServices(collection, Configuration);
        collection.AddSqlServerStandIn(Configuration);
        Services = collection.BuildServiceProvider();
    }

    /// <summary>Runs each module's Configure (database creation and seeding), as the host does at startup.</summary>
    public ModuleTestHost Configure()
    {
        // No request pipeline is built or run; the builder only gives each module's Configure the
        // provider as its application services.
        var app = new ApplicationBuilder(Services);
        foreach (var module in _modules) module.Configure(app);
        return this;
    }

    /// <summary>
    /// The caller owns the returned scope and must dispose it, which releases the scoped services
    /// resolved from it.
    /// </summary>
    public IServiceScope Scope() => Services.CreateScope();

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections can keep the database files open, and the recursive delete
        // below would fail on files still in use.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
    }
}

/// <summary>The current user for service tests; set what a test needs.</summary>
public class TestCurrentUser : ICurrentUserService
{
    /// <summary>
    /// Defaults for a test that sets nothing: user "1" named admin, no permissions, and a
    /// one-element location list.
    /// </summary>
    public string? UserId { get; set; } = "1";
    public string? Username { get; set; } = "admin";
    public string? DisplayName { get; set; } = "admin";
    public IEnumerable<string> Permissions { get; set; } = new List<string>();
    public List<int> ActiveLocationIds { get; set; } = new() { -1 };
}
