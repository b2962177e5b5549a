/*
 * Wires the Trading module into the host in two phases. RegisterServices binds the module's SQL
 * Server DbContext with an auditing interceptor. It also adds four hosted background services, the
 * scoped application services, a singleton menu provider and transient integration-event handlers.
 * Configure runs later, once the container is built. It opens a scope, creates the database
 * through master if it is missing, applies EF migrations with a longer timeout, then tries to
 * switch the database to SIMPLE recovery. Any failure outside that last step is logged and
 * rethrown.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Shared.Application.Menus.Interfaces;
using Quanobex.Shared.Kernel.Interfaces;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Infrastructure.Data;
using Quanobex.Trading.Infrastructure.Services;
using Quanobex.Trading.Module.Menus;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Trading.Infrastructure.Setup;
using Quanobex.Trading.Infrastructure.Workers;
using Quanobex.Trading.Infrastructure.EventHandlers;

namespace Quanobex.Trading.Module;

public class TradingModuleDefinition : IModule
{
    /// <summary>
    /// Used as the prefix of every console message written by Configure.
    /// </summary>
    public string Name => "Trading";

    public void RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // Read once at registration time and captured by the options lambda. A later change to the
        // connection string is not seen by already-registered options.
        var connectionString = configuration.GetConnectionString("TradingConnection");

        // The options lambda runs each time a context is built. AuditableEntityInterceptor must be
        // registered elsewhere in the container, or GetRequiredService throws when the first
        // TradingDbContext is created.
        services.AddDbContext<TradingDbContext>(
            (sp, options) => options.UseSqlServer(connectionString, sqlOptions =>
            {
                // 100 specifies SQL Server 2008 compatibility mode.
                sqlOptions.UseCompatibilityLevel(100);
            }).AddInterceptors(sp.GetRequiredService<AuditableEntityInterceptor>()),
            ServiceLifetime.Scoped);

        // The generic host starts hosted services in registration order, so the settings
        // bootstrapper's StartAsync runs before the workers' StartAsync methods.
        services.AddHostedService<TradingSettingsBootstrapper>();
        services.AddHostedService<TradingNightlySyncWorker>();
        services.AddHostedService<TradingCleanupWorker>();
        services.AddHostedService<ScaleReaderWorker>();

        // ثبت سرویس‌های ماژول (Application و Infrastructure)
        services.AddScoped<ITradingSyncService, TradingSyncService>();
        services.AddScoped<ICargoReceptionService, CargoReceptionService>();
        services.AddScoped<ITradingLookupService, TradingLookupService>();
        services.AddScoped<IReceptionTemplateService, ReceptionTemplateService>();
        services.AddScoped<ITradingSettingsService, TradingSettingsService>();
        // Binds the shared cached setting service to this module's context. If another module also
        // registers ISettingService, single-service resolution returns whichever registration
        // comes last.
        services.AddScoped<ISettingService, Quanobex.Shared.Infrastructure.Services.CachedSettingService<TradingDbContext>>();
        services.AddScoped<ICargoInventoryService, CargoInventoryService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IShipperService, ShipperService>();
        services.AddScoped<IDriverService, DriverService>();
        services.AddScoped<IPersonBankAccountService, PersonBankAccountService>();
        services.AddScoped<ISystemBankAccountService, SystemBankAccountService>();
        services.AddScoped<ISalesInvoiceService, SalesInvoiceService>();
        services.AddScoped<IPersonMessengerService, PersonMessengerService>();
        services.AddScoped<IWarehouseIssueService, WarehouseIssueService>();
        services.AddScoped<IWarehouseInboundService, WarehouseInboundService>();
        services.AddScoped<IWarehouseItemService, WarehouseItemService>();
        services.AddScoped<ICargoDispatchService, CargoDispatchService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<ILegacyPersonSynchronizer, LegacyPersonSynchronizer>();
        services.AddScoped<ISmsTestService, SmsTestService>();
        services.AddScoped<ILegacyTradingGateway, LegacyTradingGateway>();
        services.AddScoped<IFinancialTransactionService, FinancialTransactionService>();
        services.AddScoped<IPersonService, PersonService>();
        services.AddScoped<IBankStatementService, BankStatementService>();
        services.AddScoped<ILocationTransferService, LocationTransferService>();
        services.AddScoped<IAdvanceContractService, AdvanceContractService>();
        services.AddScoped<ITradingLocationResolver, TradingLocationResolver>();
        services.AddScoped<IDispatchDashboardService, DispatchDashboardService>();
        services.AddScoped<IReceptionDashboardService, ReceptionDashboardService>();
        services.AddScoped<ICargoGradingService, CargoGradingService>();

        // ثبت متادیتای منوهای ماژول
        services.AddSingleton<IModuleMenuProvider, TradingMenuProvider>();

        // ثبت گوش‌دهنده رویدادها
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Trading.Application.Events.CargoDispatchFinalizedEvent>, Quanobex.Trading.Infrastructure.EventHandlers.SendSmsOnDispatchFinalizedHandler>();
        // Handlers are transient, so each resolution gets a fresh instance that holds no state
        // between events. Several handlers can be registered for one event type.
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Trading.Application.Events.WarehouseIssueCreatedEvent>, SendSmsOnWarehouseIssueCreatedHandler>();
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Shared.Kernel.Events.BotStartedIntegrationEvent>, Quanobex.Trading.Infrastructure.EventHandlers.BotStartedPersonLinkHandler>();
        services.AddTransient<Quanobex.Shared.Kernel.Events.IIntegrationEventHandler<Quanobex.Trading.Application.Events.ManifestGradingCompletedEvent>, Quanobex.Trading.Infrastructure.EventHandlers.SendSmsOnManifestGradingCompletedHandler>();
    }

    public void Configure(IApplicationBuilder app)
    {
        // A scope is needed because TradingDbContext is scoped. With scope validation on,
        // resolving it from the root provider throws. The context is disposed along with the scope
        // when Configure returns.
        using var scope = app.ApplicationServices.CreateScope();
        try
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<TradingDbContext>();
            // Every database step is skipped when the context uses a different provider. Only the
            // completion message is printed in that case.
            if (dbContext.Database.IsSqlServer())
            {
                // An empty connection string skips the create-if-missing step but still falls
                // through to the migration below.
                var connStr = dbContext.Database.GetDbConnection().ConnectionString;
                if (!string.IsNullOrEmpty(connStr))
                {
                    // Connects to master instead of the target catalog, because opening a
                    // connection to a database that doesn't exist would fail.
                    var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connStr);
                    var dbName = builder.InitialCatalog;
                    builder.InitialCatalog = "master";
                    using var connection = new Microsoft.Data.SqlClient.SqlConnection(builder.ConnectionString);
                    connection.Open();
                    using var checkCmd = connection.CreateCommand();
                    // The name is passed as a parameter here because this is a query. The CREATE
                    // statement below cannot take one.
                    checkCmd.CommandText = "SELECT 1 FROM sys.databases WHERE name = @name";
                    checkCmd.Parameters.AddWithValue("@name", dbName);
                    // ExecuteScalar returns null when the query yields no rows, which means no
                    // database with that name exists yet.
                    if (checkCmd.ExecuteScalar() == null)
                    {
                        using var createCmd = connection.CreateCommand();
                        // Database names can't be parameterized in DDL, so the name is
                        // bracket-quoted with each ] doubled. For example, a]b becomes [a]]b]. The
                        // collation applies only when the database is created here, and an
                        // existing database keeps its own collation.
                        createCmd.CommandText = $"CREATE DATABASE [{dbName.Replace("]", "]]")}] COLLATE Persian_100_CI_AS;";
                        createCmd.ExecuteNonQuery();
                        Console.WriteLine($"[{Name} Module] Database '{dbName}' created automatically with Persian_100_CI_AS collation.");
                    }
                }

                // افزایش تایم‌اوت پایگاه داده برای مهاجرت‌های حجیم
                dbContext.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));

                // اعمال خودکار مهاجرت‌های دیتابیس ماژول
                dbContext.Database.Migrate();

                // تنظیم حالت بازیابی به SIMPLE پس از اتمام مهاجرت
                try
                {
                    // The name is taken from the context's own connection after Migrate has run,
                    // rather than reusing dbName from the creation branch, which is scoped to that
                    // block.
                    var databaseName = dbContext.Database.GetDbConnection().Database;
                    // Uses the same bracket escaping as the CREATE statement, since ALTER DATABASE
                    // also cannot take the name as a parameter.
                    dbContext.Database.ExecuteSqlRaw($"ALTER DATABASE [{databaseName?.Replace("]", "]]")}] SET RECOVERY SIMPLE;");
                    Console.WriteLine($"[{Name} Module] Database '{databaseName}' migrated and set to RECOVERY SIMPLE.");
                }
                catch (Exception ex)
                {
                    // This failure is non-fatal by design of the inner catch. For example, an
                    // account without rights to alter the database still lets startup continue
                    // with the migrated schema.
                    Console.WriteLine($"[{Name} Module] Warning: Could not set RECOVERY SIMPLE. {ex.Message}");
                }
            }
            // Also printed when the provider is not SQL Server, even though no database work was
            // done in that case.
            Console.WriteLine($"[{Name} Module] Configuration completed successfully.");
        }
        catch (Exception ex)
        {
            // Covers failures in the scope, database creation and migration steps, but not the
            // recovery-model change, which has its own catch.
            Console.WriteLine($"[{Name} Module] Configuration failed: {ex.Message}");
            // Rethrowing with a bare throw keeps the original stack trace and stops Configure.
            // What happens next is up to the caller.
            throw;
        }
    }
}
