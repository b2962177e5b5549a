// Stand-in for SQL Server, which doesn't run on these machines. Production keeps UseSqlServer;
// this only takes effect when switched on: ASPNETCORE_HOSTINGSTARTUPASSEMBLIES=SqlServerStandIn for
// a run, or services.AddSqlServerStandIn(configuration) in tests.
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Sqlite.Storage.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

[assembly: HostingStartup(typeof(SqlServerStandIn.SqlServerStandInStartup))]

namespace SqlServerStandIn;

/// <summary>
/// Stand-in for SQL Server: the hosting startup runs before the program's own registrations, so
/// the options registered here are the ones the modules' AddDbContext (a TryAdd) keeps.
/// </summary>
public class SqlServerStandInStartup : IHostingStartup
{
    public void Configure(IWebHostBuilder builder) =>
        builder.ConfigureServices((context, services) => services.AddSqlServerStandIn(context.Configuration));
}

/// <summary>
/// Stand-in for SQL Server: registers DbContextOptions&lt;T&gt; for every DbContext of the
/// Quanobex assemblies, built from the module's own configuration with SQL Server swapped for a
/// SQLite file named after the connection string's database.
/// </summary>
public static class SqlServerStandInExtensions
{
    private static readonly HashSet<string> CreatedFiles = new();

    public static IServiceCollection AddSqlServerStandIn(this IServiceCollection services, IConfiguration configuration)
    {
        var folder = Path.GetFullPath(configuration["SqlServerStandIn:DataFolder"] ?? "data");
        var create = typeof(SqlServerStandInExtensions).GetMethod(nameof(CreateOptions), BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var contextType in FindContextTypes())
        {
            var factory = create.MakeGenericMethod(contextType);
            services.Add(new ServiceDescriptor(typeof(DbContextOptions<>).MakeGenericType(contextType),
                sp => factory.Invoke(null, new object[] { sp, folder })!, ServiceLifetime.Scoped));
        }
        return services;
    }

    // A hosting startup runs before the modules are used, so their assemblies beside the program
    // are loaded here first.
    private static IEnumerable<Type> FindContextTypes()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Quanobex.*.dll"))
            AssemblyLoadContext.Default.LoadFromAssemblyName(AssemblyName.GetAssemblyName(file));
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name!.StartsWith("Quanobex."))
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(DbContext)) && !t.IsAbstract && !t.IsGenericTypeDefinition);
    }

    private static DbContextOptions<TContext> CreateOptions<TContext>(IServiceProvider sp, string folder) where TContext : DbContext
    {
        // The module's own configuration (AddDbContext's action), as EF Core builds it.
        var builder = new DbContextOptionsBuilder<TContext>(new DbContextOptions<TContext>(new Dictionary<Type, IDbContextOptionsExtension>()));
        builder.UseApplicationServiceProvider(sp);
        foreach (var configuration in sp.GetServices<IDbContextOptionsConfiguration<TContext>>())
            configuration.Configure(sp, builder);

        var sqlServer = builder.Options.FindExtension<SqlServerOptionsExtension>();
        var database = new SqlConnectionStringBuilder(sqlServer?.ConnectionString).InitialCatalog;
        var file = Path.Combine(folder, database + ".db");
        var options = new DbContextOptionsBuilder<TContext>(new DbContextOptions<TContext>(
                builder.Options.Extensions.Where(e => e is not SqlServerOptionsExtension).ToDictionary(e => e.GetType())))
            .UseSqlite($"Data Source={file}")
            .ReplaceService<ISqliteRelationalConnection, StandInRelationalConnection>()
            .ConfigureWarnings(w => w.Ignore(SqliteEventId.SchemaConfiguredWarning))
            .Options;

        // The modules migrate only on SQL Server, so the database is created from the model once.
        lock (CreatedFiles)
        {
            if (CreatedFiles.Add(file))
            {
                Directory.CreateDirectory(folder);
                using var context = ActivatorUtilities.CreateInstance<TContext>(sp, options);
                context.Database.EnsureCreated();
            }
        }
        return options;
    }
}
