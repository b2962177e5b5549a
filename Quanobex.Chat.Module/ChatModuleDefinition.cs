/*
 * Registers the chat module's database context, services, sync and snapshot handlers and
 * integration event handlers, and prepares the database at startup. Configure runs once inside a
 * temporary scope. On SQL Server it makes sure the database exists, applies migrations and tries
 * to switch the recovery model. Any failure outside that last step is logged and rethrown, so
 * startup stops.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Quanobex.Chat.Application.Interfaces;
using Quanobex.Chat.Core.Interfaces;
using Quanobex.Chat.Infrastructure.Data;
using Quanobex.Chat.Infrastructure.EventHandlers;
using Quanobex.Chat.Infrastructure.Services;
using Quanobex.Chat.Module.Services;
using Quanobex.Shared.Kernel.Data.Interceptors;
using Quanobex.Shared.Kernel.Events;
using Quanobex.Shared.Kernel.Interfaces;

namespace Quanobex.Chat.Module;

public class ChatModuleDefinition : IModule
{
    public string Name => "Chat";

    public void RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        // A missing ChatConnection entry yields null here; the value is only used when a context
        // is built.
        var connectionString = configuration.GetConnectionString("ChatConnection");

        // The interceptor is resolved from the same provider each time a context is created, so
        // AuditableEntityInterceptor must be registered in the container or context creation
        // throws.
        services.AddDbContext<ChatDbContext>(
            (sp, options) => options.UseSqlServer(connectionString, sqlOptions =>
            {
                // 100 specifies SQL Server 2008 compatibility mode.
                sqlOptions.UseCompatibilityLevel(100);
            }).AddInterceptors(sp.GetRequiredService<AuditableEntityInterceptor>()),
            ServiceLifetime.Scoped);

        services.AddScoped<IChatNotificationService, ChatNotificationService>();
        services.AddScoped<IChatUserService, ChatUserService>();
        services.AddScoped<IMessageCommandService, MessageCommandService>();
        services.AddScoped<IConversationChatService, ConversationChatService>();
        services.AddScoped<IContextChatService, ContextChatService>();
        services.AddScoped<ITagService, TagService>();
        services.AddScoped<IFollowUpService, FollowUpService>();
        services.AddScoped<IEntityHistoryReportService, EntityHistoryReportService>();
        services.AddScoped<ISmsMessengerService, SmsMessengerService>();
        services.AddScoped<MasterSyncService>();
        // These registrations are what MasterSyncService and MessageCommandService enumerate.
        // Another report needs its own handler and generator lines, and where entity types repeat,
        // registration order decides which one FirstOrDefault picks.
        services.AddScoped<IReportSyncHandler, AccountBalanceReportSyncHandler>();
        services.AddScoped<ISnapshotGenerator, AccountBalanceReportSnapshotGenerator>();

        // ثبت گوش‌دهنده رویدادها
        services.AddTransient<IIntegrationEventHandler<UserRegisteredIntegrationEvent>, UserRegisteredChatUserHandler>();
        services.AddTransient<IIntegrationEventHandler<PersonUpdatedIntegrationEvent>, PersonUpdatedChatContactHandler>();
    }

    public void Configure(IApplicationBuilder app)
    {
        // The context is scoped, so a scope is created to resolve it outside a request; disposing
        // the scope disposes the context.
        using var scope = app.ApplicationServices.CreateScope();
        try
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<ChatDbContext>();
            // The database steps run only on the SQL Server provider; any other provider goes
            // straight to the completion message.
            if (dbContext.Database.IsSqlServer())
            {
                var connStr = dbContext.Database.GetDbConnection().ConnectionString;
                if (!string.IsNullOrEmpty(connStr))
                {
                    // Same server and credentials, but connected to master, because the target
                    // database may not exist yet.
                    var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connStr);
                    var dbName = builder.InitialCatalog;
                    builder.InitialCatalog = "master";
                    using var connection = new Microsoft.Data.SqlClient.SqlConnection(builder.ConnectionString);
                    connection.Open();
                    using var checkCmd = connection.CreateCommand();
                    // The name is passed as a parameter for the lookup; ExecuteScalar returns null
                    // when no row matches.
                    checkCmd.CommandText = "SELECT 1 FROM sys.databases WHERE name = @name";
                    checkCmd.Parameters.AddWithValue("@name", dbName);
                    if (checkCmd.ExecuteScalar() == null)
                    {
                        using var createCmd = connection.CreateCommand();
                        // CREATE DATABASE can't take a parameter, so the name is bracket-quoted
                        // with any ] doubled; for example a]b becomes [a]]b].
                        createCmd.CommandText = $"CREATE DATABASE [{dbName.Replace("]", "]]")}] COLLATE Persian_100_CI_AS;";
                        createCmd.ExecuteNonQuery();
                        Console.WriteLine($"[{Name} Module] Database '{dbName}' created automatically with Persian_100_CI_AS collation.");
                    }
                }

                // Ten minutes gives long migrations room; Migrate then applies any pending
                // migrations, including the full schema on a freshly created database.
                dbContext.Database.SetCommandTimeout(TimeSpan.FromMinutes(10));
                dbContext.Database.Migrate();

                // This step has its own try, so failing to change the recovery model only prints a
                // warning.
                try
                {
                    var databaseName = dbContext.Database.GetDbConnection().Database;
                    dbContext.Database.ExecuteSqlRaw($"ALTER DATABASE [{databaseName?.Replace("]", "]]")}] SET RECOVERY SIMPLE;");
                    Console.WriteLine($"[{Name} Module] Database '{databaseName}' migrated and set to RECOVERY SIMPLE.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{Name} Module] Warning: Could not set RECOVERY SIMPLE. {ex.Message}");
                }
            }
            Console.WriteLine($"[{Name} Module] Configuration completed successfully.");
        }
        catch (Exception ex)
        {
            // Rethrown after logging so a failed setup stops startup.
            Console.WriteLine($"[{Name} Module] Configuration failed: {ex.Message}");
            throw;
        }
    }
}
